/*
 * Holds one error record: a struct code, optional arguments, local creation time and the caller's
 * name, captured only by the code-taking constructor.
 */
using System;

namespace DalraLix
{
    public class Error<T> where T : struct
    {
        public T ID { get; set; }
        public string[] Args { get; set; }

        public DateTime TimeStamp { get; set; }
        public string EntryMethod { get; set; }

        public Error() { }
        public Error(T id, string[] args = null)
        {
            this.ID = id;
            this.Args = args;
            this.TimeStamp = DateTime.Now;

            // Frame 1 skips this constructor, so EntryMethod names whatever called new, formatted
            // like "Ns.Type.Method()".
            var frame = new System.Diagnostics.StackFrame(1);
            var method = frame.GetMethod();
            var type = method.ReflectedType.FullName;
            var name = method.Name;
            this.EntryMethod = string.Format("{0}.{1}()", type, name);
        }
    }
}
