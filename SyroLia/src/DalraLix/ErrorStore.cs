/*
 * Saves, loads and deletes a list of Error<T> records as an XML file named after a base name in
 * the current working directory. Store wraps the list in Errors, records T's member names in
 * Interface, and writes without namespace declarations. Load reads the same wrapper back and
 * returns its list, and Clear deletes the file. Each method returns false if its try block throws.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace DalraLix
{
    public class ErrorStore<T> where T : struct
    {
        [XmlRoot("WOLCheckErrors")]
        public class Errors
        {
            [XmlElement("ErrorInfos")]
            public List<Error<T>> List;

            /// <summary>
            /// T's enum member names at save time; Enum.GetNames throws for a non-enum T, which
            /// makes Store return false.
            /// </summary>
            public HashSet<string> Interface;
            public void GenerateInterface()
            {
                this.Interface = new HashSet<string>();

                foreach (var name in Enum.GetNames(typeof(T)))
                    this.Interface.Add(name);
            }
            /// <summary>
            /// Compares as sets, ignoring order: count first, then membership, e.g. {A,B} vs {B,A}
            /// is true, {A,B} vs {A,C} is false.
            /// </summary>
            public bool EqualInterface()
            {
                var x = new HashSet<string>();

                foreach (var name in Enum.GetNames(typeof(T)))
                    x.Add(name);

                if (this.Interface.Count != x.Count)
                    return false;

                foreach (var value in x)
                    if (!this.Interface.Contains(value))
                        return false;

                return true;
            }
        }
        public static bool Load(string basename, out List<Error<T>> result)
        {
            var directory = Directory.GetCurrentDirectory();
            // Joined with a backslash, e.g. basename "errors" gives <cwd>\errors.xml.
            var filename = string.Format(@"{0}\{1}.xml", directory, basename);

            // A missing file gives the same false and null result as a read failure.
            if (!File.Exists(filename))
            {
                result = null;
                return false;
            }

            try
            {
                var serializer = new XmlSerializer(typeof(Errors));

                using (var stream = new FileStream(filename, FileMode.Open))
                {
                    var errors = serializer.Deserialize(stream) as Errors;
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
            var directory = Directory.GetCurrentDirectory();
            var filename = string.Format(@"{0}\{1}.xml", directory, basename);

            try
            {
                var errors = new Errors() { List = result };
                errors.GenerateInterface();

                var namespaces = new XmlSerializerNamespaces();
                // FileMode.Create replaces any existing file.
                using (var stream = new FileStream(filename, FileMode.Create))
                using (var sw = new StreamWriter(stream, Encoding.UTF8))
                {
                    // An empty prefix and namespace keep the default xsi and xsd declarations off
                    // the root element.
                    namespaces.Add(string.Empty, string.Empty);

                    var serializer = new XmlSerializer(typeof(Errors));
                    serializer.Serialize(sw, errors, namespaces);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
        public static bool Clear(string basename)
        {
            var directory = Directory.GetCurrentDirectory();
            var filename = string.Format(@"{0}\{1}.xml", directory, basename);

            try
            {
                var info = new FileInfo(filename);
                // FileInfo.Delete does not throw for an absent file, so Clear also returns true
                // then.
                info.Delete();
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
