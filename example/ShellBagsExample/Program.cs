/*
 * The library's example: parses one hive and prints every shellbag found, indented by depth.
 * Usage: ShellBagsExample HIVE [--nl] [--live]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionBlocks;
using Serilog;
using ShellBagsParser;

// Without a hive path, the program prints its usage to standard error and exits with code 1 before
// any logging or parsing is set up.
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: ShellBagsExample HIVE [--nl] [--live]");
    return 1;
}

// The global Serilog logger is set up before Initialize runs, so Serilog output written while the
// hive is parsed reaches the console.
Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

// One handler serves both static events and writes to standard error, which leaves standard output
// for the listing. It is attached before Initialize, so events raised during parsing are caught.
EventHandler<ShellBagsExplorer.ErrorEventArgs> report = (_, e) =>
    Console.Error.WriteLine($"{e.MsgType}: {e.Message} {e.Detail} (bag path {e.BagPath}, slot {e.Slot})");
ShellBags.Error += report;
ShellBags.Info += report;

var shellBags = new ShellBags();
// args[0] is the hive path. Each flag is on when it appears anywhere among the arguments.
shellBags.Initialize(args[0], args.Contains("--nl"), args.Contains("--live"));

// Each item is printed before its children, indented two spaces per level (depth 2 gives four
// spaces). A null time prints as nothing because of the ?. operator.
void Print(List<IShellBag> items, int depth)
{
    foreach (var item in items)
    {
        Console.WriteLine($"{new string(' ', 2 * depth)}{item.AbsolutePath} | slot {item.Slot}, MRU {item.MruPosition}, " +
                          $"NodeSlot {item.NodeSlot}, last write {item.LastWriteTime?.ToString(ShellBags.DatetimeFormat)}, " +
                          $"first interacted {item.FirstInteracted?.ToString(ShellBags.DatetimeFormat)}, " +
                          $"deleted {item.IsDeleted}, explored {item.HasExplored}");
        Print(item.ChildShellBags, depth + 1);
    }
}

Print(shellBags.ShellBagItems, 0);
Console.WriteLine(shellBags);
Console.WriteLine($"Total shellbags found: {shellBags.TotalShellBagsFound}, processed: {shellBags.TotalShellBagsProcessed}");
return 0;
