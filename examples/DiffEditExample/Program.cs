// Example of calbelor.common: prints what DiffEdit finds to insert, delete and update
// between two lists of key=value pairs.
//   mono DiffEditExample.exe "a=1,b=2,c=3" "a=1,b=5,d=4"
using System;
using System.Linq;
using calbelor.common;

namespace DiffEditExample
{
    internal static class Program
    {
        private static Tuple<string, string>[] Parse(string list)
        {
            // Splits on commas and then at the first '=' only, so "a=1=2" gives key a with value
            // "1=2", "b" gives value "", and empty items such as ",," are dropped.
            return list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .Select(kv => Tuple.Create(kv[0], kv.Length > 1 ? kv[1] : ""))
                .ToArray();
        }

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: DiffEditExample.exe \"key=value,...\" \"key=value,...\"");
                return 2;
            }
            // Passing true makes DiffEdit report changed values as updates; with false, the tests
            // show that such a key is deleted and then inserted again.
            var diff = new DiffEdit<string, string>(Parse(args[0]), Parse(args[1]), true);
            foreach (var i in diff.GetInserts()) Console.WriteLine($"insert {i.Item1}={i.Item2}");
            foreach (var d in diff.GetDeletes()) Console.WriteLine($"delete {d}");
            foreach (var u in diff.GetUpdates()) Console.WriteLine($"update {u.Item1}={u.Item2}");
            return 0;
        }
    }
}
