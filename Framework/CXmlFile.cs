/*
 * Subclasses implement OnReadNode and call Read with an element name; Read loads the whole
 * document, sets the current element and calls OnReadNode once per match. The protected attribute
 * getters read that current element, so they belong inside OnReadNode. They parse with the
 * invariant culture and turn a missing attribute into a default: 0, null, the given flag or zero
 * components.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Framework
{
    /// <summary>Base of the data tables: reads the nodes of an XML file and hands each to OnReadNode.</summary>
    public abstract class CXmlFile
    {
        private string mFileName;
        /// <summary>
        /// The element being handed to OnReadNode; null outside Read.
        /// </summary>
        private XmlElement mNode;

        protected CXmlFile(string fileName) { mFileName = fileName; }

        /// <summary>Turns a backslash path relative to the program folder into a full path.</summary>
        public static string ResolvePath(string fileName)
        {
            // Both separators become the platform one, so backslash and slash paths resolve alike
            // on any OS; a rooted path is kept as is.
            string path = fileName.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            return Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
        }

        /// <summary>Calls OnReadNode for each element named nodeName, in document order. A missing file gives none.</summary>
        public void Read(string nodeName)
        {
            string path = ResolvePath(mFileName);
            if (!File.Exists(path)) {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            // GetElementsByTagName matches at any depth, not only children of the root.
            foreach (XmlElement node in doc.GetElementsByTagName(nodeName)) {
                mNode = node;
                OnReadNode();
            }
            mNode = null;
        }

        protected abstract void OnReadNode();

        /// <summary>The raw value, or null when missing.</summary>
        protected string GetStringAttrib(string name)
        {
            XmlAttribute a = mNode.Attributes[name];
            return a == null ? null : a.Value;
        }

        protected float GetFloatAttrib(string name)
        {
            string s = GetStringAttrib(name);
            // Only a missing attribute defaults to 0; a present but malformed value makes
            // float.Parse throw FormatException.
            return s == null ? 0 : float.Parse(s, CultureInfo.InvariantCulture);
        }

        protected int GetIntAttrib(string name)
        {
            string s = GetStringAttrib(name);
            return s == null ? 0 : int.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>"true"/"false"; defaultValue when missing.</summary>
        protected bool GetBoolAttrib(string name, bool defaultValue)
        {
            string s = GetStringAttrib(name);
            // Only the exact lowercase "true" is true; "True" or "1" reads as false.
            return s == null ? defaultValue : s == "true";
        }

        private float[] GetFloats(string name, int count)
        {
            float[] v = new float[count];
            string s = GetStringAttrib(name);
            if (s != null) {
                // Empty entries are dropped before indexing, so "1,,2" fills the first two slots
                // with 1 and 2; slots beyond the parts stay 0, so "0.5" as a vector gives (0.5, 0,
                // 0), and extra parts are ignored.
                string[] parts = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < count && i < parts.Length; i++) {
                    v[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
                }
            }
            return v;
        }

        /// <summary>"r,g,b", 0..1 floats; alpha 1.</summary>
        protected TColor GetColorAttrib(string name)
        {
            float[] v = GetFloats(name, 3);
            return new TColor(v[0], v[1], v[2]);
        }

        /// <summary>"x,y,z".</summary>
        protected TVector3 GetVector3Attrib(string name)
        {
            float[] v = GetFloats(name, 3);
            return new TVector3(v[0], v[1], v[2]);
        }

        /// <summary>"x,y".</summary>
        protected TVector2 GetVector2Attrib(string name)
        {
            float[] v = GetFloats(name, 2);
            return new TVector2(v[0], v[1]);
        }

        /// <summary>Comma separated list; null when missing.</summary>
        protected string[] GetStringListAttrib(string name)
        {
            string s = GetStringAttrib(name);
            // TrimEntries strips spaces around each item, and with RemoveEmptyEntries "a, ,b"
            // gives two items, a and b; an empty attribute gives an empty array, not null.
            return s == null ? null : s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
