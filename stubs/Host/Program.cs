// Stand-in for the CAD host program: Host <plug-in.dll> [drawing file]. It opens the drawing (an
// empty one if none is given), loads the plug-in, calls Initialize on its IExtensionApplication
// classes, then reads command names from standard input and runs the [CommandMethod] of that name
// on a new instance of its class. SAVE writes the drawing back; QUIT or the end of input ends.
using System.IO;
using System.Reflection;
using System.Text;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Runtime;
using Exception = System.Exception;

Console.OutputEncoding = Encoding.UTF8;
if (args.Length < 1 || args.Length > 2)
{
    Console.Error.WriteLine("Usage: Host <plug-in.dll> [drawing file]");
    return 2;
}

Document doc = Application.DocumentManager.Open(args.Length > 1 ? args[1] : null);
Console.WriteLine("Drawing: " + doc.Name);

Assembly plugIn = Assembly.LoadFrom(Path.GetFullPath(args[0]));
Type[] types;
try
{
    types = plugIn.GetTypes();
}
catch (ReflectionTypeLoadException e)
{
    types = e.Types.Where(t => t != null).ToArray();
}

// The host reports an exception thrown by a plug-in and goes on.
void Report(string szWhere, Exception e)
{
    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
    Console.WriteLine("\n{0}: {1}: {2}", szWhere, inner.GetType().FullName, inner.Message);
}

List<IExtensionApplication> lstApps = new List<IExtensionApplication>();
foreach (Type type in types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(IExtensionApplication).IsAssignableFrom(t)))
{
    try
    {
        IExtensionApplication app = (IExtensionApplication)Activator.CreateInstance(type);
        lstApps.Add(app);
        app.Initialize();
    }
    catch (Exception e)
    {
        Report("Exception in " + type.Name + ".Initialize", e);
    }
}

Dictionary<string, MethodInfo> dicCommands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
foreach (MethodInfo method in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)))
{
    foreach (CommandMethodAttribute attr in method.GetCustomAttributes<CommandMethodAttribute>())
    {
        dicCommands[attr.GlobalName] = method;
    }
}

while (true)
{
    Console.Write("\nCommand: ");
    string szCommand = Console.In.ReadLine()?.Trim();
    if (szCommand == null || szCommand.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
    {
        break;
    }
    Console.WriteLine(szCommand);
    doc = Application.DocumentManager.MdiActiveDocument;
    if (szCommand.Length == 0)
    {
        continue;
    }
    if (szCommand.Equals("SAVE", StringComparison.OrdinalIgnoreCase))
    {
        string szFile = null;
        if (!Path.IsPathRooted(doc.Name))
        {
            Console.Write("Save drawing as: ");
            szFile = Console.In.ReadLine()?.Trim();
            Console.WriteLine(szFile);
            if (string.IsNullOrEmpty(szFile))
            {
                continue;
            }
            szFile = Path.GetFullPath(szFile);
        }
        doc.Save(szFile);
        continue;
    }
    if (!dicCommands.TryGetValue(szCommand, out MethodInfo command))
    {
        Console.WriteLine("Unknown command \"{0}\".", szCommand.ToUpperInvariant());
        continue;
    }
    try
    {
        doc.RunCommand(command.GetCustomAttributes<CommandMethodAttribute>().First().GlobalName,
            () => command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null));
    }
    catch (Exception e)
    {
        Report("Exception in command " + szCommand.ToUpperInvariant(), e);
    }
}

foreach (IExtensionApplication app in lstApps)
{
    try
    {
        app.Terminate();
    }
    catch (Exception e)
    {
        Report("Exception in " + app.GetType().Name + ".Terminate", e);
    }
}
return 0;
