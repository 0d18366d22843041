/*
 * Saves and restores a list of timestamped error records, typed by a caller-chosen enum T, as an
 * XML file named from a base name in the current working directory. Store wraps the list in an
 * Errors envelope, records T's member names in it as Interface, and overwrites the file. Load
 * reads the file back with DTDs prohibited and no resolver, and Clear deletes it. All three return
 * false instead of throwing when the file step fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace DalraLix
{
    /// <summary>
    /// One recorded error: an enum ID, optional string arguments, the local time of creation and
    /// the method that created it.
    /// </summary>
    public class Error<T> where T : struct
    {
        public T ID { set; get; }
        public string[] Args { set; get; }
        public DateTime TimeStamp { set; get; }
        public string EntryMethod { set; get; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to rebuild records on load; it leaves
        /// every property at its default.
        /// </summary>
        public Error()
        {
        }

        public Error(T id, string[] args = null)
        {
            this.ID = id;
            this.Args = args;
            this.TimeStamp = System.DateTime.Now;

            // Frame 1 is the caller of this constructor, so EntryMethod takes the form
            // "Namespace.Type.Method()" for the method that raised the error.
            StackFrame f = new StackFrame(1);

            string fullname = f.GetMethod().ReflectedType.FullName;
            string name = f.GetMethod().Name;

            this.EntryMethod = string.Format("{0}.{1}()",fullname,name);
        }

    }

    public class ErrorStore<T> where T : struct
    {
        [XmlRoot("WOLCheckErrors")]
        public class Errors
        {
            [XmlElement("ErrorInfos")]
            public List<Error<T>> List;

            /// <summary>
            /// The names of T's members when the file was written; EqualInterface compares them
            /// with T's current names.
            /// </summary>
            public HashSet<string> Interface;

            public void GenerateInterface() 
            {
                Interface = new HashSet<string>();

                foreach (string s in Enum.GetNames(typeof(T)))
                {
                    Interface.Add(s);
                }
            }

            /// <summary>
            /// True only when the saved names and T's current names form the same set, in any
            /// order; a null Interface throws.
            /// </summary>
            public bool EqualInterface()
            {
                HashSet<string> current = new HashSet<string>();

                foreach (string s in Enum.GetNames(typeof(T)))
                {
                    current.Add(s);
                }

                // Equal counts plus every current name being present proves the sets are equal:
                // saved {A,B} against current {A,C} passes the count check, then fails on C.
                if (Interface.Count != current.Count) 
                {
                    return false;
                }

                foreach (string s in current)
                {
                    if (Interface.Contains(s) != true) 
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public static bool Load(string basename, out List<Error<T>> result)
        {
            // The path is built as "<current directory>\<basename>.xml", so it depends on the
            // working directory at call time.
            string xmlFileName = string.Format("{0}\\{1}.xml", Directory.GetCurrentDirectory(), basename);

            if (File.Exists(xmlFileName) == false)
            {
                result = null;
                return false;
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Errors));

                XmlReaderSettings settings = new XmlReaderSettings();
                // Prohibiting DTDs and clearing the resolver stops the reader from processing
                // document type declarations or fetching external resources.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;

                using (var fs = new FileStream(xmlFileName, FileMode.Open))
                using (var reader = XmlReader.Create(fs, settings))
                {
                    Errors errors = serializer.Deserialize(reader) as Errors;
                    // If the root does not deserialize as Errors, the cast yields null, the next
                    // access throws, and the catch below returns false.
                    result = errors.List;
                    errors.EqualInterface();
                }
            }
            catch
            {
                result = null;
                return false;
            }

            return true;
        }

        public static bool Store(string basename, List<Error<T>> result)
        {
            string xmlFileName = string.Format("{0}\\{1}.xml", Directory.GetCurrentDirectory(), basename);

            try
            {
                Errors errors = new Errors();
                errors.List = result;
                // Interface is filled from T just before writing, so the file records the enum
                // names as they are now.
                errors.GenerateInterface();

                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

                // FileMode.Create truncates an existing file, so each Store replaces the previous
                // list rather than appending to it.
                using (var fs = new FileStream(xmlFileName, FileMode.Create))
                {
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        // Mapping the empty prefix to the empty namespace stops the serializer
                        // from adding its default xsi and xsd declarations to the root element.
                        ns.Add("", "");
                        XmlSerializer serializer = new XmlSerializer(typeof(Errors));
                        serializer.Serialize(sw, errors, ns);
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// FileInfo.Delete does not throw when the file is absent, so a missing file still returns
        /// true; false comes only from path or access errors.
        /// </summary>
        public static bool Clear(string basename)
        {
            string xmlFileName = string.Format("{0}\\{1}.xml", Directory.GetCurrentDirectory(), basename);

            try
            {
                FileInfo fi = new FileInfo(xmlFileName);
                fi.Delete();
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
