using System;
using System.Collections.Generic;
using System.Text;

namespace WorkflowTools
{
    /// <summary>
    /// FDF class for massaging data into an FDF document used by Acrobat Forms (PDF).
    /// </summary>
    [Serializable]
    public class FDF
    {
        protected String _pdfFile = null;

        protected Dictionary<String, String> _values = null;

        public FDF() { }

        public FDF(String pdfFile)
        {
            _pdfFile = pdfFile;
        }

        public Dictionary<String, String> Values
        {
            get
            {
                if (_values == null)
                    _values = new Dictionary<string, string>();

                return _values;
            }
            set { _values = value; }
        }


        public String GetFDFContents()
        {
            if (_values == null || _values.Count == 0)
                return null;

            StringBuilder sb = new StringBuilder();

            sb.Append("%FDF-1.2\r\n").Append("1 0 obj<</FDF<<")
                .Append("/F(").Append(Escape(_pdfFile)).Append(")")
                .Append("/UF(").Append(Escape(_pdfFile)).Append(")")
                .Append("/Fields[");

            foreach (KeyValuePair<String, String> nvp in _values)
            {
                sb.Append("<</T(").Append(Escape(nvp.Key)).Append(")/V(").Append(Escape(nvp.Value)).Append(")>>");
            }


            sb.Append("]").Append(">>").Append(">>").Append("endobj\r\ntrailer\r\n")
                    .Append("<</Root 1 0 R>>\r\n").Append("%%EOF\r\n");

            return sb.ToString();
        }

        /// <summary>
        /// A literal string is written between parentheses, so a backslash or parenthesis in it is
        /// escaped with a backslash: "a (b)" becomes "a \(b\)".
        /// </summary>
        protected static String Escape(String value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
