using System.Collections.Generic;

namespace ExpressTools.Propulate
{
    /// <summary>
    /// 摘要模板信息 (.prp). SaveTemplateInfor writes the public properties in declaration order:
    /// the section texts as they stand and every other one as key=value. The drawing properties
    /// carry the names of the DatabaseSummaryInfo properties they are copied to and from.
    /// </summary>
    public class TemplateInfor
    {
        public string Notes { get; set; } = ";Drawing properties template (TS_Propulate)";
        public string Summary { get; set; } = "[Summary]";
        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Author { get; set; } = "";
        public string Keywords { get; set; } = "";
        public string HyperlinkBase { get; set; } = "";
        /// <summary>
        /// Written without a line break; the blank line before the next section separates it.
        /// </summary>
        public string Comments { get; set; } = "";
        public string Statistics { get; set; } = "\r\n\r\n[Statistics]";
        public string LastSavedBy { get; set; } = "";
        public string RevisionNumber { get; set; } = "";
        public string Custom { get; set; } = "[Custom]";
        public string Custom1a { get; set; } = "";
        public string Custom1b { get; set; } = "";
        public string Custom2a { get; set; } = "";
        public string Custom2b { get; set; } = "";
        public string Custom3a { get; set; } = "";
        public string Custom3b { get; set; } = "";
        public string Custom4a { get; set; } = "";
        public string Custom4b { get; set; } = "";
        public string Custom5a { get; set; } = "";
        public string Custom5b { get; set; } = "";
        public string Custom6a { get; set; } = "";
        public string Custom6b { get; set; } = "";
        public string Custom7a { get; set; } = "";
        public string Custom7b { get; set; } = "";
        public string Custom8a { get; set; } = "";
        public string Custom8b { get; set; } = "";
        public string Custom9a { get; set; } = "";
        public string Custom9b { get; set; } = "";
        public string Custom10a { get; set; } = "";
        public string Custom10b { get; set; } = "";
        public string Custom11a { get; set; } = "";
        public string Custom11b { get; set; } = "";

        /// <summary>
        /// The custom properties (name, value) built by AddCustompropToTable. A field, so that the
        /// loops over the public properties do not see it.
        /// </summary>
        public Dictionary<string, string> CustomPropertyTable = new Dictionary<string, string>();

        /// <summary>
        /// Rebuilds CustomPropertyTable from the Custom{n}a/Custom{n}b pairs that are not blank.
        /// False when a name is used twice or a value has a blank name.
        /// </summary>
        public bool AddCustompropToTable()
        {
            CustomPropertyTable.Clear();
            for (int i = 1; i <= 11; i++)
            {
                string szKey = (string)GetType().GetProperty($"Custom{i}a").GetValue(this);
                string szValue = (string)GetType().GetProperty($"Custom{i}b").GetValue(this);
                if (string.IsNullOrWhiteSpace(szKey))
                {
                    if (string.IsNullOrWhiteSpace(szValue))
                        continue;
                    return false;
                }
                if (CustomPropertyTable.ContainsKey(szKey))
                    return false;
                CustomPropertyTable.Add(szKey, szValue);
            }
            return true;
        }

        public TemplateInfor Clone()
        {
            TemplateInfor tplClone = (TemplateInfor)MemberwiseClone();
            tplClone.CustomPropertyTable = new Dictionary<string, string>(CustomPropertyTable);
            return tplClone;
        }
    }
}
