/*
 * Drives one composer instance from standard input. The assembly is loaded and one instance is
 * created under a fixed name before the loop, and every command then refers to that name. Each
 * line is split into an entry word, a method name and an argument string, and the entry word picks
 * which DllBridge call gets them. Printer delegates are built per call, so each output line is
 * tagged with the method and the role of the delegate that wrote it.
 */
using System;

namespace Example
{
    /// <summary>
    /// A short example host: loads the composer through DllBridge, then reads commands from
    /// standard input until it ends, one a line:
    ///   Invoke &lt;method&gt; &lt;json&gt;
    ///   InvokeMethod &lt;method&gt; &lt;json&gt;
    ///   InvokeSpecialStringStringString &lt;method&gt; &lt;s1&gt;TAB&lt;s2&gt;TAB&lt;s3&gt;
    /// and prints each immediate return and each callback on its own line as it arrives.
    /// </summary>
    static class Program
    {
        const string Instance = "composer";

        static void Main()
        {
            DllBridge.DllBridge.LoadDllAssemblies("qb_media_composer.dll", s => Console.WriteLine("LoadDllAssemblies: " + s));
            DllBridge.DllBridge.CreateInstance("qb_media_composer", "qb_media_composer.QbMediaComposer", Instance);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The limit of 3 keeps spaces inside the argument: "Invoke Foo {"a": 1}" splits
                // into "Invoke", "Foo" and "{"a": 1}".
                string[] parts = line.Split(new[] { ' ' }, 3);
                if (parts.Length < 2) continue;
                // A line with only an entry and a method gets "{}" as its argument.
                string entry = parts[0], method = parts[1], args = parts.Length > 2 ? parts[2] : "{}";
                switch (entry)
                {
                    case "Invoke":
                        DllBridge.DllBridge.Invoke(Instance, method, args, Printer(method, "return"), Printer(method, "callback"));
                        break;
                    case "InvokeMethod":
                        DllBridge.DllBridge.InvokeMethod(Instance, method, args, Printer6(method, "return"), Printer6(method, "error"), Printer6(method, "success"));
                        break;
                    case "InvokeSpecialStringStringString":
                        string[] strings = args.Split('\t');
                        DllBridge.DllBridge.InvokeSpecialStringStringString(Instance, method, strings[0], strings[1], strings[2], Printer(method, "return"), Printer(method, "callback"));
                        break;
                    default:
                        Console.WriteLine("Unknown entry " + entry);
                        break;
                }
            }
        }

        static DllBridge.InstanceCreator.StringResultDelegate Printer(string method, string kind)
        {
            return s => Console.WriteLine(method + " " + kind + ": " + s);
        }

        static DllBridge.InstanceCreator.ResultDelegate Printer6(string method, string kind)
        {
            // Null slots join as empty strings, so trimming removes the tabs left by unused slots:
            // ("a", null, null, null, null, null) prints "a".
            return (s1, s2, s3, s4, s5, s6) => Console.WriteLine(method + " " + kind + ": " + string.Join("\t", s1, s2, s3, s4, s5, s6).TrimEnd('\t'));
        }
    }
}
