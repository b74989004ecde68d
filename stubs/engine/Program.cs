// Stand-in for the engine winws2.exe: it touches no network. Every argument must be an option, --name or
// --name=value; with --dry-run it only reports that check, otherwise it runs until it is ended.
using System.Text.RegularExpressions;

var valid = args.All(argument => Regex.IsMatch(argument, "^--[^=]+(=.*)?$"));
if (!valid || args.Contains("--dry-run")) return valid ? 0 : 1;
Thread.Sleep(Timeout.Infinite);
return 0;
