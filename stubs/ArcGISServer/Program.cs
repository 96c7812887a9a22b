// Stand-in for the ArcGIS REST services the 001_ArcGIS jobs call; a local replacement on 127.0.0.1 for
// ArcGIS Online and ArcGIS Server: feature service info, layer info and query; map service info, export
// and identify; the World geocoder's findAddressCandidates; the OAuth2 token endpoint. Every answer is
// computed from data.json (beside this file) and the request. The map renderer and the sign-in are plain
// stand-ins: export hands out a blank PNG of the asked size, and any non-empty authorization code signs in.
// Only WKIDs 3857 (also written 102100) and 4326 are known; others answer the ArcGIS error JSON.
// Start: dotnet ArcGISServer.dll [--urls http://127.0.0.1:PORT] [--token-seconds N]
// Port 0 (the default) picks a free port; once requests are accepted it prints one line to standard output:
// "Listening on http://127.0.0.1:<port>". Access tokens live N seconds (default 1800).

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ArcGISServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        // Standard output carries only the "Listening on" line.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:0");
        Server.TokenSeconds = int.Parse(builder.Configuration["token-seconds"] ?? "1800", CultureInfo.InvariantCulture);
        Server.Load(Path.Combine(AppContext.BaseDirectory, "data.json"));
        WebApplication app = builder.Build();
        app.Run(Server.HandleAsync);
        await app.StartAsync();
        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        Console.WriteLine("Listening on " + address);
        Console.Out.Flush();
        await app.WaitForShutdownAsync();
    }
}

/// <summary>One layer of the data set; its features are parts of [x, y] points in WKID 3857.</summary>
sealed class Layer
{
    public int Id;
    public string Name;
    public string GeometryType;
    public string DisplayField;
    public string OidField;
    public JsonArray Fields;
    public JsonObject Renderer;
    public double MinScale;
    public List<Feature> Features = new();
    public bool IsPolygon => GeometryType == "esriGeometryPolygon";
    public IEnumerable<string> FieldNames => Fields.Select(f => (string)f["name"]);
}

sealed class Feature
{
    public JsonObject Attributes;
    public List<List<double[]>> Parts;
}

readonly record struct Env(double XMin, double YMin, double XMax, double YMax)
{
    public double Width => XMax - XMin;
    public double Height => YMax - YMin;
    public Env Expand(double d) => new(XMin - d, YMin - d, XMax + d, YMax + d);
    public static Env Of(IEnumerable<double[]> points) =>
        new(points.Min(pt => pt[0]), points.Min(pt => pt[1]), points.Max(pt => pt[0]), points.Max(pt => pt[1]));
}

/// <summary>An answer in the ArcGIS error shape: {"error":{"code","message","details"}}, sent with HTTP 200.</summary>
sealed class ArcGISException(int code, string message, string detail) : Exception(message)
{
    public int Code = code;
    public string Detail = detail;
}

static class Server
{
    const double EarthRadius = 6378137.0;
    const double MaxLatitude = 85.0511287798066;
    const int RefreshSeconds = 1209600;
    public static int TokenSeconds;
    static readonly List<Layer> m_Layers = new();
    static readonly Dictionary<string, bool> m_FeatureServices = new(StringComparer.OrdinalIgnoreCase); // name -> needs a token
    static readonly HashSet<string> m_MapServices = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> m_GeocodeServices = new(StringComparer.OrdinalIgnoreCase);
    static JsonArray m_Addresses;
    static readonly ConcurrentDictionary<string, DateTime> m_AccessTokens = new(), m_RefreshTokens = new();
    static readonly ConcurrentDictionary<string, (int Width, int Height, bool Transparent)> m_Images = new();
    static readonly JsonSerializerOptions m_Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions m_Indented = new(m_Plain) { WriteIndented = true };
    static readonly Regex m_Where = new(@"^\s*(?:1\s*=\s*1|(\w+)\s*(<>|!=|>=|<=|=|>|<)\s*('(?:[^']|'')*'|[-+]?\d+(?:\.\d+)?))\s*$");

    public static void Load(string path)
    {
        JsonNode root = JsonNode.Parse(File.ReadAllText(path), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        foreach (JsonNode service in root["featureServices"].AsArray())
            m_FeatureServices[(string)service["name"]] = (bool)service["tokenRequired"];
        foreach (JsonNode service in root["mapServices"].AsArray())
            m_MapServices.Add((string)service);
        foreach (JsonNode service in root["geocodeServices"].AsArray())
            m_GeocodeServices.Add((string)service);
        m_Addresses = root["addresses"].AsArray();
        foreach (JsonNode node in root["layers"].AsArray())
        {
            Layer layer = new()
            {
                Id = (int)node["id"],
                Name = (string)node["name"],
                GeometryType = (string)node["geometryType"],
                DisplayField = (string)node["displayField"],
                Fields = node["fields"].AsArray(),
                Renderer = node["renderer"].AsObject(),
                MinScale = (double?)node["minScale"] ?? 0,
            };
            foreach (JsonObject field in layer.Fields.Select(field => field.AsObject()))
            {
                field.TryAdd("sqlType", "sqlTypeOther");
                field.TryAdd("domain", null);
                field.TryAdd("defaultValue", null);
            }
            layer.OidField = (string)layer.Fields.First(field => (string)field["type"] == "esriFieldTypeOID")["name"];
            foreach (JsonNode feature in node["features"].AsArray())
                layer.Features.Add(new Feature
                {
                    Attributes = feature["attributes"].AsObject(),
                    Parts = (feature["rings"] ?? feature["paths"]).AsArray()
                        .Select(part => part.AsArray().Select(pt => new[] { (double)pt[0], (double)pt[1] }).ToList()).ToList(),
                });
            m_Layers.Add(layer);
        }
    }

    public static async Task HandleAsync(HttpContext context)
    {
        // Parameters come from the query string and, for a POST, the form body; names ignore case.
        Dictionary<string, string> p = new(StringComparer.OrdinalIgnoreCase);
        foreach (var item in context.Request.Query)
            p[item.Key] = item.Value.ToString();
        if (context.Request.HasFormContentType)
            foreach (var item in await context.Request.ReadFormAsync())
                p[item.Key] = item.Value.ToString();
        string[] seg = context.Request.Path.Value.Trim('/').Split('/');
        JsonNode answer;
        try
        {
            if (seg.Length == 3 && Is(seg, 0, "sharing") && Is(seg, 1, "oauth2") && Is(seg, 2, "token"))
                answer = Token(p);
            else if (seg.Length == 6 && Is(seg, 0, "arcgis") && Is(seg, 1, "rest") && Is(seg, 2, "directories") && Is(seg, 3, "arcgisoutput")
                && m_Images.TryGetValue(seg[5], out var image))
            {
                await WritePngAsync(context, image);
                return;
            }
            else if (seg.Length > 4 && Is(seg, 0, "arcgis") && Is(seg, 1, "rest") && Is(seg, 2, "services"))
                answer = Service(context, seg, p);
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
        }
        catch (ArcGISException e)
        {
            answer = Error(e.Code, e.Message, e.Detail);
        }
        catch (Exception e)
        {
            answer = Error(400, "Unable to complete operation.", e.Message);
        }
        context.Response.ContentType = "application/json; charset=utf-8";
        // Here f only chooses between indented output (pjson) and compact JSON, so every answer is
        // JSON; an ArcGIS server answers HTML when f is missing.
        await context.Response.WriteAsync(answer.ToJsonString(Get(p, "f") == "pjson" ? m_Indented : m_Plain));
    }

    /// <summary>Dispatches /arcgis/rest/services/[folder/]Name/{FeatureServer|MapServer|GeocodeServer}/...</summary>
    static JsonNode Service(HttpContext context, string[] seg, Dictionary<string, string> p)
    {
        int kindAt = Array.FindIndex(seg, 4, s => s.EndsWith("Server", StringComparison.OrdinalIgnoreCase));
        if (kindAt < 0)
            throw InvalidUrl();
        string name = string.Join('/', seg[3..kindAt]), kind = seg[kindAt].ToLowerInvariant();
        string[] rest = seg[(kindAt + 1)..];
        string op = rest.Length == 1 ? rest[0].ToLowerInvariant() : "";
        // In this stub, only feature services can demand a token; map and geocode services answer
        // without one, while a secured ArcGIS service of any kind rejects requests that lack a
        // token.
        if (kind == "featureserver" && m_FeatureServices.TryGetValue(name, out bool needsToken))
        {
            if (needsToken)
                CheckToken(Get(p, "token"));
            if (rest.Length == 0)
                return ServiceInfo(false, name);
            if (rest.Length == 1)
                return LayerInfo(FindLayer(rest[0]));
            if (rest.Length == 2 && rest[1].Equals("query", StringComparison.OrdinalIgnoreCase))
                return Query(FindLayer(rest[0]), p);
        }
        else if (kind == "mapserver" && m_MapServices.Contains(name))
        {
            if (rest.Length == 0)
                return ServiceInfo(true, name);
            if (op == "export")
                return Export(context, name, p);
            if (op == "identify")
                return Identify(p);
            if (rest.Length == 1)
                return LayerInfo(FindLayer(rest[0]));
        }
        else if (kind == "geocodeserver" && m_GeocodeServices.Contains(name) && op == "findaddresscandidates")
            return Geocode(p);
        throw InvalidUrl();
    }

    static JsonNode ServiceInfo(bool isMap, string name)
    {
        // Every feature and map service here reports the same layers and a full extent taken from
        // all of them, while an ArcGIS service lists only its own layers; currentVersion is always
        // 11.1.
        Env full = Env.Of(m_Layers.SelectMany(layer => layer.Features).SelectMany(f => f.Parts).SelectMany(part => part));
        JsonObject info = new()
        {
            ["currentVersion"] = 11.1,
            ["serviceDescription"] = "",
            ["capabilities"] = isMap ? "Map,Query,Data" : "Query",
            ["layers"] = new JsonArray(m_Layers.Select(layer => (JsonNode)new JsonObject
            {
                ["id"] = layer.Id,
                ["name"] = layer.Name,
                ["parentLayerId"] = -1,
                ["defaultVisibility"] = true,
                ["subLayerIds"] = null,
                ["minScale"] = layer.MinScale,
                ["maxScale"] = 0,
                ["type"] = "Feature Layer",
                ["geometryType"] = layer.GeometryType,
            }).ToArray()),
            ["tables"] = new JsonArray(),
            ["spatialReference"] = SrJson(3857),
            ["initialExtent"] = EnvJson(full, 3857),
            ["fullExtent"] = EnvJson(full, 3857),
            ["units"] = "esriMeters",
        };
        if (isMap)
        {
            info["mapName"] = name.Split('/')[^1].Replace('_', ' ');
            info["singleFusedMapCache"] = false;
            info["supportedImageFormatTypes"] = "PNG32,PNG24,PNG,JPG";
        }
        else
        {
            info["maxRecordCount"] = 2000;
            info["supportedQueryFormats"] = "JSON";
        }
        return info;
    }

    static JsonNode LayerInfo(Layer layer)
    {
        JsonObject renderer = layer.Renderer.DeepClone().AsObject();
        string typeField = (string)renderer["field1"];
        // A uniqueValue renderer draws one subtype per value, so its values are also the layer's types.
        JsonArray types = typeField == null ? new JsonArray() : new JsonArray(renderer["uniqueValueInfos"].AsArray().Select(info => (JsonNode)new JsonObject
        {
            ["id"] = (string)info["value"],
            ["name"] = (string)info["label"],
            ["domains"] = new JsonObject(),
            ["templates"] = new JsonArray(),
        }).ToArray());
        return new JsonObject
        {
            ["currentVersion"] = 11.1,
            ["id"] = layer.Id,
            ["name"] = layer.Name,
            ["type"] = "Feature Layer",
            ["geometryType"] = layer.GeometryType,
            ["minScale"] = layer.MinScale,
            ["maxScale"] = 0,
            ["extent"] = EnvJson(Env.Of(layer.Features.SelectMany(f => f.Parts).SelectMany(part => part)), 3857),
            ["drawingInfo"] = new JsonObject { ["renderer"] = renderer, ["transparency"] = 0, ["labelingInfo"] = null },
            ["hasM"] = false,
            ["hasZ"] = false,
            ["objectIdField"] = layer.OidField,
            ["globalIdField"] = "",
            ["displayField"] = layer.DisplayField,
            ["typeIdField"] = typeField,
            ["fields"] = layer.Fields.DeepClone(),
            ["types"] = types,
            ["capabilities"] = "Query",
            ["maxRecordCount"] = 2000,
            ["supportedQueryFormats"] = "JSON",
        };
    }

    static JsonNode Query(Layer layer, Dictionary<string, string> p)
    {
        int inSr = ParseSr(Get(p, "inSR"), 3857), outSr = ParseSr(Get(p, "outSR"), 3857);
        Env? filter = null;
        if (Get(p, "geometry").Trim() != "")
        {
            // The query geometry counts only through its envelope, and spatialRel is not read.
            // ArcGIS instead tests the geometry itself under the requested spatial relation.
            Env env = ParseGeometry(Get(p, "geometry"), ref inSr);
            filter = ProjectEnv(env, inSr, 3857);
        }
        Func<Feature, bool> where = ParseWhere(Get(p, "where"), layer);
        string[] ids = Get(p, "objectIds").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        string outFields = Get(p, "outFields").Trim();
        string[] asked = outFields.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // No outFields gives the object id alone, "*" every field.
        List<string> fields = layer.FieldNames.Where(n => outFields == "*" || asked.Contains(n, StringComparer.OrdinalIgnoreCase)
            || asked.Length == 0 && n == layer.OidField).ToList();
        bool returnGeometry = !Get(p, "returnGeometry").Equals("false", StringComparison.OrdinalIgnoreCase);
        // The result is never cut at the advertised maxRecordCount of 2000, and no
        // exceededTransferLimit is set. returnCountOnly, returnIdsOnly, orderByFields,
        // resultOffset and resultRecordCount, which ArcGIS supports, are not read.
        JsonArray features = new();
        foreach (Feature f in layer.Features)
        {
            if (!where(f) || ids.Length > 0 && !ids.Contains(f.Attributes[layer.OidField].ToString())
                || filter != null && !Intersects(f, filter.Value, layer.IsPolygon))
                continue;
            JsonObject feature = new() { ["attributes"] = new JsonObject(fields.Select(n => KeyValuePair.Create(n, f.Attributes[n]?.DeepClone()))) };
            if (returnGeometry)
                feature["geometry"] = GeometryJson(layer, f, outSr, false);
            features.Add(feature);
        }
        return new JsonObject
        {
            ["objectIdFieldName"] = layer.OidField,
            ["globalIdFieldName"] = "",
            ["geometryType"] = layer.GeometryType,
            ["spatialReference"] = SrJson(outSr),
            ["fields"] = new JsonArray(layer.Fields.Where(field => fields.Contains((string)field["name"])).Select(field => field.DeepClone()).ToArray()),
            ["features"] = features,
        };
    }

    /// <summary>"1=1", empty, or one comparison of a field with a number or a quoted text: NAME = 'x', ID > 3.</summary>
    static Func<Feature, bool> ParseWhere(string where, Layer layer)
    {
        // ArcGIS accepts SQL where clauses with AND, OR, LIKE, IN and functions. This stub answers
        // anything beyond one comparison with error 400 and compares text ordinally, so case
        // matters.
        if (where.Trim() == "")
            return f => true;
        Match match = m_Where.Match(where);
        if (!match.Success)
            throw new ArcGISException(400, "Unable to complete operation.", "Unsupported where clause: " + where);
        if (!match.Groups[1].Success)
            return f => true;
        string field = layer.FieldNames.FirstOrDefault(n => n.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArcGISException(400, "Unable to complete operation.", "Invalid field in where clause: " + match.Groups[1].Value);
        string op = match.Groups[2].Value, literal = match.Groups[3].Value;
        return f =>
        {
            JsonNode value = f.Attributes[field];
            int c;
            if (value == null)
                return false;
            if (literal.StartsWith('\''))
                c = string.CompareOrdinal(value.ToString(), literal[1..^1].Replace("''", "'"));
            else if (double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                c = d.CompareTo(Num(literal));
            else
                return false;
            return op switch { "=" => c == 0, "<>" or "!=" => c != 0, ">" => c > 0, ">=" => c >= 0, "<" => c < 0, _ => c <= 0 };
        };
    }

    static JsonNode Export(HttpContext context, string name, Dictionary<string, string> p)
    {
        int imageSr = ParseSr(Get(p, "imageSR"), 3857), bboxSr = ParseSr(Get(p, "bboxSR"), imageSr);
        if (Get(p, "bbox").Trim() == "")
            throw new ArcGISException(400, "Unable to complete operation.", "'bbox' is required");
        // layers, dpi and f=image are not read, so the answer is always JSON with an href to a
        // blank image. An ArcGIS map service draws only the listed layers at the given dpi and,
        // with f=image, sends the image itself.
        Env env = ParseGeometry(Get(p, "bbox"), ref bboxSr);
        env = ProjectEnv(env, bboxSr, imageSr);
        string[] size = (Get(p, "size").Trim() == "" ? "400,400" : Get(p, "size")).Split(',');
        int width = int.Parse(size[0], CultureInfo.InvariantCulture), height = int.Parse(size[1], CultureInfo.InvariantCulture);
        // Like a map server, the extent grows about its centre to the image's aspect ratio (square pixels).
        double res = Math.Max(env.Width / width, env.Height / height);
        double cx = (env.XMin + env.XMax) / 2, cy = (env.YMin + env.YMax) / 2;
        if (env.Width / width >= env.Height / height)
            env = env with { YMin = cy - res * height / 2, YMax = cy + res * height / 2 };
        else
            env = env with { XMin = cx - res * width / 2, XMax = cx + res * width / 2 };
        string file = "_ags_map" + Guid.NewGuid().ToString("N") + ".png";
        m_Images[file] = (width, height, Get(p, "transparent").Equals("true", StringComparison.OrdinalIgnoreCase));
        return new JsonObject
        {
            ["href"] = $"{context.Request.Scheme}://{context.Request.Host}/arcgis/rest/directories/arcgisoutput/{name.Replace('/', '_')}_MapServer/{file}",
            ["width"] = width,
            ["height"] = height,
            ["extent"] = EnvJson(env, imageSr),
        };
    }

    static JsonNode Identify(Dictionary<string, string> p)
    {
        int sr = ParseSr(Get(p, "sr"), 3857), geometrySr = sr;
        if (Get(p, "geometry").Trim() == "")
            throw new ArcGISException(400, "Unable to complete operation.", "'geometry' is required");
        // The identify geometry is reduced to its envelope, and geometryType is not read, while
        // ArcGIS identifies against the geometry itself.
        Env hit = ParseGeometry(Get(p, "geometry"), ref geometrySr);
        hit = ProjectEnv(hit, geometrySr, sr);
        // The tolerance is in pixels: mapExtent over the imageDisplay width gives one pixel in map units.
        if (Get(p, "mapExtent").Trim() != "" && Get(p, "imageDisplay").Trim() != "" && Get(p, "tolerance").Trim() != "")
        {
            int extentSr = sr;
            Env map = ParseGeometry(Get(p, "mapExtent"), ref extentSr);
            map = ProjectEnv(map, extentSr, sr);
            hit = hit.Expand(map.Width / Num(Get(p, "imageDisplay").Split(',')[0]) * Num(Get(p, "tolerance")));
        }
        hit = ProjectEnv(hit, sr, 3857);
        // layers: top (the default), visible or all, optionally followed by ":id,id".
        string[] layers = (Get(p, "layers").Trim() == "" ? "top" : Get(p, "layers")).Split(':');
        int[] ids = layers.Length > 1 ? layers[1].Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray() : null;
        bool returnGeometry = !Get(p, "returnGeometry").Equals("false", StringComparison.OrdinalIgnoreCase);
        JsonArray results = new();
        // visible behaves like all here: layer visibility, minScale and layerDefs are not applied,
        // while ArcGIS leaves out layers that are hidden or out of scale at the given map extent.
        foreach (Layer layer in m_Layers.Where(layer => ids == null || ids.Contains(layer.Id)))
        {
            foreach (Feature f in layer.Features.Where(f => Intersects(f, hit, layer.IsPolygon)))
            {
                // As a map service does, identify keys the attributes by field alias and writes every value as text.
                JsonObject result = new()
                {
                    ["layerId"] = layer.Id,
                    ["layerName"] = layer.Name,
                    ["displayFieldName"] = layer.DisplayField,
                    ["value"] = f.Attributes[layer.DisplayField]?.ToString() ?? "Null",
                    ["attributes"] = new JsonObject(layer.Fields.Select(field => KeyValuePair.Create(
                        (string)field["alias"] ?? (string)field["name"], (JsonNode)(f.Attributes[(string)field["name"]]?.ToString() ?? "Null")))),
                    ["geometryType"] = layer.GeometryType,
                };
                if (returnGeometry)
                    result["geometry"] = GeometryJson(layer, f, sr, true);
                results.Add(result);
            }
            if (layers[0].Equals("top", StringComparison.OrdinalIgnoreCase) && results.Count > 0)
                break;
        }
        return new JsonObject { ["results"] = results };
    }

    static JsonNode Geocode(Dictionary<string, string> p)
    {
        int outSr = ParseSr(Get(p, "outSR"), 4326);
        // Only SingleLine or address, outFields, outSR and maxLocations are read. location,
        // searchExtent and category, which the ArcGIS geocoder uses to bias or filter candidates,
        // have no effect here.
        string text = (Get(p, "SingleLine").Trim() != "" ? Get(p, "SingleLine") : Get(p, "address")).Trim();
        int maxLocations = Get(p, "maxLocations").Trim() == "" ? 50 : int.Parse(Get(p, "maxLocations"), CultureInfo.InvariantCulture);
        string outFields = Get(p, "outFields").Trim();
        string[] asked = outFields.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        string[] words = Words(text);
        List<(double Score, JsonObject Candidate)> found = new();
        foreach (JsonNode a in m_Addresses)
        {
            string address = string.Join(", ", new[] { (string)a["name"], (string)a["street"], (string)a["city"], (string)a["postal"] }.Where(s => !string.IsNullOrEmpty(s)));
            string[] addressWords = Words(address);
            // A word of the text matches an address word that starts with it. The score is the Dice
            // coefficient of the two word lists, or the share of the address the text covers when it is
            // a substring of it, whichever is higher.
            int hits = words.Count(w => addressWords.Any(aw => aw.StartsWith(w, StringComparison.Ordinal)));
            bool isSubstring = text != "" && address.Contains(text, StringComparison.OrdinalIgnoreCase);
            if (hits == 0 && !isSubstring)
                continue;
            double score = Math.Round(Math.Max(200.0 * hits / (words.Length + addressWords.Length), isSubstring ? 100.0 * text.Length / address.Length : 0), 2);
            double x = (double)a["x"], y = (double)a["y"];
            double[] location = Project(x, y, 3857, outSr);
            Env extent = ProjectEnv(new Env(x, y, x, y).Expand(100), 3857, outSr);
            JsonObject attributes = new()
            {
                ["Match_addr"] = address,
                ["Addr_type"] = (string)a["type"],
                ["StAddr"] = (string)a["street"],
                ["City"] = (string)a["city"],
                ["Postal"] = (string)a["postal"],
                ["Score"] = score,
            };
            foreach (string key in attributes.Select(item => item.Key).ToList())
                if (outFields != "*" && !asked.Contains(key, StringComparer.OrdinalIgnoreCase))
                    attributes.Remove(key);
            found.Add((score, new JsonObject
            {
                ["address"] = address,
                ["location"] = new JsonObject { ["x"] = location[0], ["y"] = location[1] },
                ["score"] = score,
                ["attributes"] = attributes,
                ["extent"] = new JsonObject { ["xmin"] = extent.XMin, ["ymin"] = extent.YMin, ["xmax"] = extent.XMax, ["ymax"] = extent.YMax },
            }));
        }
        return new JsonObject
        {
            ["spatialReference"] = SrJson(outSr),
            ["candidates"] = new JsonArray(found.OrderByDescending(item => item.Score).Take(maxLocations).Select(item => (JsonNode)item.Candidate).ToArray()),
        };
    }

    /// <summary>grant_type=authorization_code (any non-empty code) or refresh_token (one this server issued).</summary>
    static JsonNode Token(Dictionary<string, string> p)
    {
        // client_id, client_secret and redirect_uri are never checked, although the ArcGIS token
        // endpoint requires client_id.
        string grant = Get(p, "grant_type");
        DateTime now = DateTime.UtcNow;
        if (grant == "authorization_code" && Get(p, "code") != "")
        {
            string refreshToken = NewToken();
            m_RefreshTokens[refreshToken] = now.AddSeconds(RefreshSeconds);
            JsonObject answer = NewAccessToken(now);
            answer["refresh_token"] = refreshToken;
            answer["refresh_token_expires_in"] = RefreshSeconds;
            return answer;
        }
        if (grant == "refresh_token" && m_RefreshTokens.TryGetValue(Get(p, "refresh_token"), out DateTime expiry) && expiry > now)
            return NewAccessToken(now);
        string description = grant switch
        {
            "authorization_code" => "Invalid authorization code",
            "refresh_token" => "Invalid refresh_token",
            _ => "Invalid grant_type",
        };
        return new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = grant == "refresh_token" ? 498 : 400,
                ["error"] = grant is "authorization_code" or "refresh_token" ? "invalid_request" : "unsupported_grant_type",
                ["error_description"] = description,
                ["message"] = description,
                ["details"] = new JsonArray(),
            },
        };
    }

    static JsonObject NewAccessToken(DateTime now)
    {
        string accessToken = NewToken();
        m_AccessTokens[accessToken] = now.AddSeconds(TokenSeconds);
        // The username is always sample_user, while ArcGIS returns the name of the user who signed
        // in.
        return new JsonObject { ["access_token"] = accessToken, ["expires_in"] = TokenSeconds, ["username"] = "sample_user", ["ssl"] = false };
    }

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    static void CheckToken(string token)
    {
        if (token == "")
            throw new ArcGISException(499, "Token Required", "Token Required");
        if (!m_AccessTokens.TryGetValue(token, out DateTime expiry) || expiry <= DateTime.UtcNow)
            throw new ArcGISException(498, "Invalid Token", "Invalid Token");
    }

    /// <summary>A spatial reference given as a WKID, as JSON with latestWkid or wkid, or as JSON with the WKT of one of the two known ones.</summary>
    static int ParseSr(string text, int fallback)
    {
        text = text.Trim();
        if (text == "")
            return fallback;
        int wkid = 0;
        if (text.StartsWith('{'))
        {
            JsonNode sr = JsonNode.Parse(text);
            string wkt = (string)sr["wkt"];
            if (wkt != null)
                wkid = wkt.StartsWith("PROJCS") && (wkt.Contains("Mercator_Auxiliary_Sphere") || wkt.Contains("Pseudo-Mercator")) ? 3857
                    : wkt.StartsWith("GEOGCS") && (wkt.Contains("WGS_1984") || wkt.Contains("WGS 84")) ? 4326 : 0;
            else
                wkid = (int?)sr["latestWkid"] ?? (int?)sr["wkid"] ?? 0;
        }
        else
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out wkid);
        if (wkid is 3857 or 102100)
            return 3857;
        if (wkid == 4326)
            return 4326;
        throw new ArcGISException(400, "Unable to complete operation.", "Invalid or unsupported spatial reference: " + text);
    }

    static JsonObject SrJson(int sr) => sr == 3857
        ? new JsonObject { ["wkid"] = 102100, ["latestWkid"] = 3857 }
        : new JsonObject { ["wkid"] = 4326, ["latestWkid"] = 4326 };

    static JsonObject EnvJson(Env env, int sr) => new()
    {
        ["xmin"] = env.XMin,
        ["ymin"] = env.YMin,
        ["xmax"] = env.XMax,
        ["ymax"] = env.YMax,
        ["spatialReference"] = SrJson(sr),
    };

    static JsonObject GeometryJson(Layer layer, Feature f, int sr, bool withSr)
    {
        JsonObject geometry = new()
        {
            [layer.IsPolygon ? "rings" : "paths"] = new JsonArray(f.Parts.Select(part => (JsonNode)new JsonArray(part.Select(pt =>
            {
                double[] q = Project(pt[0], pt[1], 3857, sr);
                return (JsonNode)new JsonArray(q[0], q[1]);
            }).ToArray())).ToArray()),
        };
        if (withSr)
            geometry["spatialReference"] = SrJson(sr);
        return geometry;
    }

    /// <summary>Web Mercator on the sphere of radius 6378137 m, between WKIDs 3857 and 4326.</summary>
    static double[] Project(double x, double y, int from, int to)
    {
        if (from == to)
            return [x, y];
        if (to == 3857)
        {
            double lat = Math.Clamp(y, -MaxLatitude, MaxLatitude);
            return [EarthRadius * x * Math.PI / 180, EarthRadius * Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360))];
        }
        return [x / EarthRadius * 180 / Math.PI, (2 * Math.Atan(Math.Exp(y / EarthRadius)) - Math.PI / 2) * 180 / Math.PI];
    }

    // x depends on longitude only and y on latitude only, so the two corners carry the envelope over.
    static Env ProjectEnv(Env env, int from, int to)
    {
        double[] min = Project(env.XMin, env.YMin, from, to), max = Project(env.XMax, env.YMax, from, to);
        return new Env(min[0], min[1], max[0], max[1]);
    }

    /// <summary>The envelope of a geometry given as "x,y", "xmin,ymin,xmax,ymax" or ArcGIS geometry JSON; JSON may carry its own spatialReference.</summary>
    static Env ParseGeometry(string text, ref int sr)
    {
        text = text.Trim();
        if (!text.StartsWith('{'))
        {
            double[] v = text.Split(',').Select(Num).ToArray();
            if (v.Length == 2)
                return new Env(v[0], v[1], v[0], v[1]);
            if (v.Length == 4)
                return new Env(Math.Min(v[0], v[2]), Math.Min(v[1], v[3]), Math.Max(v[0], v[2]), Math.Max(v[1], v[3]));
            throw new ArcGISException(400, "Unable to complete operation.", "Invalid geometry: " + text);
        }
        JsonNode g = JsonNode.Parse(text);
        if (g["spatialReference"] != null)
            sr = ParseSr(g["spatialReference"].ToJsonString(), sr);
        if (g["x"] != null)
            return new Env((double)g["x"], (double)g["y"], (double)g["x"], (double)g["y"]);
        if (g["xmin"] != null)
            return new Env((double)g["xmin"], (double)g["ymin"], (double)g["xmax"], (double)g["ymax"]);
        IEnumerable<JsonNode> points = g["points"]?.AsArray() ?? (g["rings"] ?? g["paths"]).AsArray().SelectMany(part => part.AsArray());
        return Env.Of(points.Select(pt => new[] { (double)pt[0], (double)pt[1] }).ToList());
    }

    /// <summary>True when a part's segment meets the envelope, or (polygons) the envelope's centre lies inside.</summary>
    static bool Intersects(Feature f, Env env, bool isPolygon)
    {
        foreach (List<double[]> part in f.Parts)
            for (int i = 0; i < part.Count; i++)
                if (SegmentMeets(part[i], part[Math.Min(i + 1, part.Count - 1)], env))
                    return true;
        return isPolygon && Inside((env.XMin + env.XMax) / 2, (env.YMin + env.YMax) / 2, f.Parts);
    }

    // Liang-Barsky clipping of the segment a-b to the envelope.
    static bool SegmentMeets(double[] a, double[] b, Env env)
    {
        double t0 = 0, t1 = 1, dx = b[0] - a[0], dy = b[1] - a[1];
        foreach ((double q, double r) in new[] { (-dx, a[0] - env.XMin), (dx, env.XMax - a[0]), (-dy, a[1] - env.YMin), (dy, env.YMax - a[1]) })
        {
            if (q == 0)
            {
                if (r < 0)
                    return false;
                continue;
            }
            if (q < 0)
                t0 = Math.Max(t0, r / q);
            else
                t1 = Math.Min(t1, r / q);
            if (t0 > t1)
                return false;
        }
        return true;
    }

    // Even-odd rule over all rings.
    static bool Inside(double x, double y, List<List<double[]>> rings)
    {
        bool inside = false;
        foreach (List<double[]> ring in rings)
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i][1] > y) != (ring[j][1] > y)
                    && x < (ring[j][0] - ring[i][0]) * (y - ring[i][1]) / (ring[j][1] - ring[i][1]) + ring[i][0])
                    inside = !inside;
        return inside;
    }

    /// <summary>A blank PNG: fully transparent RGBA when transparent=true was asked, else white RGB.</summary>
    static async Task WritePngAsync(HttpContext context, (int Width, int Height, bool Transparent) image)
    {
        byte[] row = new byte[1 + image.Width * (image.Transparent ? 4 : 3)];
        if (!image.Transparent)
            Array.Fill(row, (byte)255, 1, row.Length - 1);
        using MemoryStream pixels = new();
        using (ZLibStream zlib = new(pixels, CompressionLevel.Fastest, true))
            for (int y = 0; y < image.Height; y++)
                zlib.Write(row);
        byte[] header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        header[8] = 8;
        header[9] = (byte)(image.Transparent ? 6 : 2);
        using MemoryStream png = new();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        context.Response.ContentType = "image/png";
        await context.Response.Body.WriteAsync(png.ToArray());
    }

    static void WriteChunk(Stream stream, string type, byte[] data)
    {
        byte[] chunk = new byte[data.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
        data.CopyTo(chunk, 8);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in chunk.AsSpan(4, data.Length + 4))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), ~crc);
        stream.Write(chunk);
    }

    static JsonObject Error(int code, string message, string detail) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["details"] = new JsonArray((JsonNode)detail) } };

    static ArcGISException InvalidUrl() => new(400, "Invalid URL", "Invalid URL");

    static Layer FindLayer(string id) => m_Layers.FirstOrDefault(layer => layer.Id.ToString(CultureInfo.InvariantCulture) == id) ?? throw InvalidUrl();

    static string Get(Dictionary<string, string> p, string key) => p.TryGetValue(key, out string value) ? value : "";

    static bool Is(string[] seg, int i, string text) => seg[i].Equals(text, StringComparison.OrdinalIgnoreCase);

    static double Num(string text) => double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    static string[] Words(string text) => Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w != "").ToArray();
}
