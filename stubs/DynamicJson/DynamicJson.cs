// STAND-IN: Codeplex.Data.DynamicJson, an outside library that no registry here serves, with only
// the members SyroLia calls: DynamicJson.Parse, member access, x.Name() telling whether member Name
// exists, enumerating an object as KeyValuePair<string, dynamic>, and conversion to arrays (int[])
// and string. It parses with the framework's JSON reader (JsonReaderWriterFactory), so broken JSON
// raises the System.Xml.XmlException that SyroLia's ReadConfiguration catches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Codeplex.Data
{
    /// <summary>
    /// TryGetIndex, TrySetIndex and TrySetMember are not overridden here, so indexing such as x[0]
    /// or assigning a member fails at run time with a binder exception, while Codeplex's
    /// DynamicJson supports both.
    /// </summary>
    public class DynamicJson : DynamicObject
    {
        private readonly XElement element;

        private DynamicJson(XElement element)
        {
            this.element = element;
        }

        /// <summary>JSON テキストを読み、オブジェクト・配列なら DynamicJson、それ以外なら値を返す</summary>
        public static dynamic Parse(string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(bytes, XmlDictionaryReaderQuotas.Max)) {
                return ToValue(XElement.Load(reader));
            }
        }

        private static string TypeOf(XElement e)
        {
            XAttribute type = e.Attribute("type");
            return type == null ? "string" : type.Value;
        }

        /// <summary>JSON のメンバー名 (XML 名にできない名前は item 要素の item 属性にある)</summary>
        private static string NameOf(XElement e)
        {
            XAttribute item = e.Attribute("item");
            return item != null ? item.Value : e.Name.LocalName;
        }

        private static object ToValue(XElement e)
        {
            switch (TypeOf(e)) {
                case "object":
                case "array":
                    return new DynamicJson(e);
                case "number":
                    return double.Parse(e.Value, CultureInfo.InvariantCulture);
                case "boolean":
                    return bool.Parse(e.Value);
                case "null":
                    return null;
                default:
                    return e.Value;
            }
        }

        private XElement Member(string name)
        {
            return TypeOf(element) == "object" ? element.Elements().FirstOrDefault(e => NameOf(e) == name) : null;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            XElement member = Member(binder.Name);
            if (member == null) {
                result = null;
                return false;
            }
            result = ToValue(member);
            return true;
        }

        /// <summary>x.Name() はメンバー Name があるかどうか</summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = args.Length == 0 && Member(binder.Name) != null;
            return args.Length == 0;
        }

        /// <summary>
        /// オブジェクトは KeyValuePair&lt;string, dynamic&gt; の列、配列は要素の列として列挙する。
        /// 配列は T[] (要素を T に変換) にも変換できる。
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            bool isArray = TypeOf(element) == "array";
            if (binder.Type == typeof(IEnumerable) || binder.Type == typeof(object)) {
                result = isArray
                    ? (IEnumerable)element.Elements().Select(ToValue).ToList()
                    : element.Elements().Select(e => new KeyValuePair<string, object>(NameOf(e), ToValue(e))).ToList();
                return true;
            }
            if (binder.Type.IsArray && isArray) {
                Type type = binder.Type.GetElementType();
                Array array = Array.CreateInstance(type, element.Elements().Count());
                int i = 0;
                foreach (XElement e in element.Elements()) {
                    array.SetValue(Convert.ChangeType(ToValue(e), type, CultureInfo.InvariantCulture), i++);
                }
                result = array;
                return true;
            }
            if (binder.Type == typeof(string)) {
                result = ToString();
                return true;
            }
            // Any other target type, such as a class, fails the conversion and throws at run time;
            // Codeplex's DynamicJson instead deserializes the JSON into an instance of that type.
            result = null;
            return false;
        }

        /// <summary>JSON テキストに戻す</summary>
        public override string ToString()
        {
            using (var stream = new System.IO.MemoryStream()) {
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false)) {
                    element.WriteTo(writer);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
