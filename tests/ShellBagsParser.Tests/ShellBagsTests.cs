/*
 * Tests through ShellBags, as a caller uses it, on hives made by mkhive.py from the specs in Data/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExtensionBlocks;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;
using ErrorEventArgs = ShellBagsExplorer.ErrorEventArgs;

// ShellBags keeps counters, first-visit times, time zone, format and events in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShellBagsParser.Tests
{
    /// <summary>
    /// Each xUnit test runs on a new instance, so the three lists start empty for every test. The
    /// instance subscribes to the static Error and Info events and also serves as a Serilog sink.
    /// Dispose removes the handlers, so instances from earlier tests no longer collect events from
    /// later runs.
    /// </summary>
    public class ShellBagsTests : IDisposable, ILogEventSink
    {
        private const string Users = @"Desktop\My Computer\C:\Users";
        private const string ProgramFiles = @"Desktop\My Computer\C:\Program Files";

        private readonly List<ErrorEventArgs> _errors = new List<ErrorEventArgs>();
        private readonly List<ErrorEventArgs> _infos = new List<ErrorEventArgs>();
        private readonly List<string> _logged = new List<string>();

        public ShellBagsTests()
        {
            ShellBags.Error += OnError;
            ShellBags.Info += OnInfo;
            // Serilog's static logger is replaced on every construction, so only messages logged
            // during the current test reach _logged.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
        }

        public void Dispose()
        {
            ShellBags.Error -= OnError;
            ShellBags.Info -= OnInfo;
        }

        /// <summary>
        /// RenderMessage fills the template's property values into the text, so tests can match on
        /// the final wording with Contains.
        /// </summary>
        void ILogEventSink.Emit(LogEvent logEvent) => _logged.Add(logEvent.RenderMessage());

        private void OnError(object sender, ErrorEventArgs e) => _errors.Add(e);

        private void OnInfo(object sender, ErrorEventArgs e) => _infos.Add(e);

        /// <summary>
        /// Hives are resolved beside the test assembly rather than the working directory, so the
        /// result does not depend on where the runner starts.
        /// </summary>
        private static string Hive(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

        private static ShellBags Parse(string name, bool ignoreDirty = false, bool isLive = false)
        {
            var shellBags = new ShellBags();
            shellBags.Initialize(Hive(name), ignoreDirty, isLive);
            return shellBags;
        }

        /// <summary>
        /// Flattens the tree in preorder: each item comes before its children, recursively.
        /// Desktop\My Computer is therefore followed by C:, then Users, then Program Files and its
        /// Common Files, before the next top-level item.
        /// </summary>
        private static List<IShellBag> All(IEnumerable<IShellBag> items) =>
            items.SelectMany(i => new[] { i }.Concat(All(i.ChildShellBags))).ToList();

        private static List<string> Paths(ShellBags shellBags) => All(shellBags.ShellBagItems).Select(i => i.AbsolutePath).ToList();

        /// <summary>
        /// Single throws when the path is missing or appears twice, so every lookup also checks
        /// that the path is unique.
        /// </summary>
        private static IShellBag Item(ShellBags shellBags, string path) => All(shellBags.ShellBagItems).Single(i => i.AbsolutePath == path);

        [Fact]
        public void UsrClassHiveGivesTreePositionsTimesAndTotals()
        {
            // A run before the one checked: its counts and first-visit times must not carry over.
            Parse("usrclass.dat");
            var shellBags = Parse("usrclass.dat");

            Assert.Equal(new[]
            {
                @"Desktop\My Computer", @"Desktop\My Computer\C:", Users, ProgramFiles, ProgramFiles + @"\Common Files",
                @"Desktop\Users", @"Desktop\Unknown type 0x74", @"Desktop\Unmapped GUID: e31ea727-12ed-4702-820c-4b6445f28e1a",
                @"Desktop\Parse error", @"Desktop\Phone", @"Desktop\D:"
            }, Paths(shellBags));
            // The top-level items do not come in MRU order here: the first listed has position 1
            // and the second has 0.
            Assert.Equal(new[] { 1, 0, 2, 3, 4, 5, 6 }, shellBags.ShellBagItems.Select(i => i.MruPosition));
            var drive = Item(shellBags, @"Desktop\My Computer\C:");
            Assert.Equal(3, drive.NodeSlot);
            Assert.Equal(new DateTimeOffset(2024, 3, 2, 11, 0, 0, TimeSpan.Zero), drive.LastWriteTime);
            // Across the whole flattened tree, the drive is the only item reporting HasExplored.
            Assert.Equal(new[] { drive }, All(shellBags.ShellBagItems).Where(i => i.HasExplored));
            Assert.Equal(new DateTimeOffset(2024, 3, 4, 13, 0, 0, TimeSpan.Zero), Item(shellBags, Users).FirstInteracted);
            Assert.Null(Item(shellBags, ProgramFiles).FirstInteracted);
            // Both totals equal the eleven paths above, so the unknown-type, unmapped-GUID and
            // parse-error items are counted as found and as processed.
            Assert.Equal(11, shellBags.TotalShellBagsFound);
            Assert.Equal(11, shellBags.TotalShellBagsProcessed);
        }

        [Fact]
        public void NtUserPrefersShellNoRoamAndFallsBackToShell()
        {
            // ntuser.dat yields only the ShellNoRoam entries. ntuser-shell.dat has no ShellNoRoam,
            // so its items come from Shell.
            Assert.Equal(new[] { @"Desktop\My Network Places" }, Paths(Parse("ntuser.dat")));
            Assert.Equal(new[] { @"Desktop\My Computer", @"Desktop\My Computer\E:" }, Paths(Parse("ntuser-shell.dat")));
        }

        [Fact]
        public void BagMruIsFoundByNameAndItsAbsenceThrows()
        {
            Assert.Equal(new[] { @"Desktop\Recycle Bin" }, Paths(Parse("elsewhere.dat")));
            // A hive without a BagMRU key raises KeyNotFoundException from Initialize instead of
            // giving an empty result.
            Assert.Throws<KeyNotFoundException>(() => Parse("nobagmru.dat"));
        }

        [Fact]
        public void FileThatIsNotAHiveIsRefused()
        {
            // Text that is not a hive and a zero-byte file made by GetTempFileName are both
            // refused with the same message.
            Assert.Contains("is not a Registry hive", Assert.Throws<Exception>(() => Parse("usrclass.json")).Message);

            var empty = Path.GetTempFileName();
            Assert.Contains("is not a Registry hive", Assert.Throws<Exception>(() => new ShellBags().Initialize(empty, false, false)).Message);
            File.Delete(empty);
        }

        [Fact]
        public void DirtyHiveIsRefusedWithoutLogsAndReplaysEitherLogFormat()
        {
            // A dirty hive with no logs is refused unless ignoreDirty is set. With it set, parsing
            // goes on and a warning is logged through Serilog.
            Assert.Contains("transaction logs were not found", Assert.Throws<Exception>(() => Parse("dirty-nolog.dat")).Message);
            Assert.Contains(Users, Paths(Parse("dirty-nolog.dat", ignoreDirty: true)));
            Assert.Contains(_logged, m => m.Contains("no transaction logs were found") && m.Contains("Continuing anyways"));

            // The ann key appears only after log replay, for both log formats. With ignoreDirty
            // set, nothing is replayed and the key is absent.
            Assert.Contains(Users + @"\ann", Paths(Parse("dirty-new.dat")));
            Assert.Contains(Users + @"\ann", Paths(Parse("dirty-old.dat")));
            Assert.DoesNotContain(Users + @"\ann", Paths(Parse("dirty-new.dat", ignoreDirty: true)));
        }

        [Fact]
        public void LiveModeReadsTheHiveAndItsLogsThroughTheRawCopy()
        {
            // Live mode must give the same paths as a normal read, and it must still replay the
            // logs beside the hive.
            Assert.Equal(Paths(Parse("usrclass.dat")), Paths(Parse("usrclass.dat", isLive: true)));
            Assert.Contains(Users + @"\ann", Paths(Parse("dirty-new.dat", isLive: true)));
        }

        [Fact]
        public void LogFilesAreTheHivesLogsInNameOrder()
        {
            // The files are written out of order, and all but one contain one character. Only LOG,
            // LOG1 and LOG2 of the exact hive name are expected, sorted by name. LOG3, a .old copy
            // and a longer hive name are left out, and the empty e.dat.LOG1 is not returned.
            var directory = Directory.CreateTempSubdirectory().FullName;
            foreach (var name in new[] { "h.dat.LOG2", "h.dat.LOG1", "h.dat.LOG", "h.dat.LOG3", "h.dat.LOG1.old", "hh.dat.LOG1" })
            {
                File.WriteAllText(Path.Combine(directory, name), "x");
            }

            File.WriteAllText(Path.Combine(directory, "e.dat.LOG1"), "");

            Assert.Equal(new[] { "h.dat.LOG", "h.dat.LOG1", "h.dat.LOG2" }, ShellBags.LogFiles(directory, "h.dat").Select(Path.GetFileName));
            Assert.Empty(ShellBags.LogFiles(directory, "e.dat"));
            Directory.Delete(directory, true);
        }

        [Fact]
        public void TimeZoneAndFormatSetAfterConstructingApplyToTimesAndItemText()
        {
            // TimeZone and DatetimeFormat are static and are set after construction. They take
            // effect because they are read at Initialize, and Utils holds the same zone object.
            var zone = TimeZoneInfo.CreateCustomTimeZone("UTC+05", TimeSpan.FromHours(5), "UTC+05", "UTC+05");
            var shellBags = new ShellBags();
            ShellBags.TimeZone = zone;
            ShellBags.DatetimeFormat = "dd.MM.yyyy HH:mm";
            shellBags.Initialize(Hive("usrclass.dat"), false, false);

            Assert.Same(zone, Utils.TimeZone);
            Assert.Equal("dd.MM.yyyy HH:mm", Utils.DateTimeFormat);
            var users = Item(shellBags, Users);
            Assert.Equal(TimeSpan.FromHours(5), users.LastWriteTime.Value.Offset);
            // Modified 2023-05-06 07:08:10 UTC, created 2020-01-01 00:00 UTC.
            Assert.Contains("06.05.2023 12:08", users.ToString());
            // The creation time at midnight UTC is shown five hours later in the custom zone, in
            // the custom format.
            Assert.Contains("01.01.2020 05:00", users.ToString());
        }

        [Fact]
        public void EventsReportTheCorruptItemAndEachWarning()
        {
            // Each event's Message is cut at " in " so that only its leading description is
            // compared.
            Parse("usrclass.dat");

            var error = Assert.Single(_errors);
            // One corrupt item raises exactly one error, carrying its slot, its raw bytes and the
            // BagMRU path it was read from.
            Assert.Equal(4, error.Slot);
            Assert.Equal(Convert.FromHexString("0600310000000000"), error.RawBytes);
            Assert.EndsWith(@"Shell\BagMRU", error.BagPath);

            // The warnings arrive in slot order: one each for slots 1, 2, 3 and 6.
            Assert.Equal(new[]
            {
                "1 Unknown Extension block (0xBEEF0026)", "2 Unknown TypeID", "3 Unmapped GUID", "6 Extension block count mismatch"
            }, _infos.Select(i => $"{i.Slot} {i.Message.Split(" in ")[0]}"));
            Assert.All(_infos, i => Assert.Equal(ErrorEventArgs.MsgTypeEnum.Warning, i.MsgType));
        }

        [Fact]
        public void ItemsFromARecoveredDeletedKeyAreFlaggedDeleted()
        {
            // Only the item read from the recovered deleted key is flagged. Its parent and the
            // sibling branch under Users are not.
            var shellBags = Parse("usrclass.dat");

            Assert.True(Item(shellBags, ProgramFiles + @"\Common Files").IsDeleted);
            Assert.False(Item(shellBags, ProgramFiles).IsDeleted);
            Assert.False(Item(shellBags, Users).IsDeleted);
        }

        [Fact]
        public void RepeatedAndMissingMruSlotsPropertyViewsNestedItemsAndMissingSubkeys()
        {
            // ShellNoRoam's BagMRU: MRUListEx 0,0,1 and no entry for slot 2; slot 0 a 0x1F property
            // view whose VT_BLOB holds a block signature; slot 1 a Beef000e holding an item with its
            // own Beef0004; slot 2 corrupt, with no subkey.
            var shellBags = Parse("branches.dat");

            Assert.Equal(new[] { @"Desktop\Search Results", @"Desktop\My Computer", @"Desktop\Parse error" }, Paths(shellBags));
            // The repeated 0 in MRUListEx yields one item with position 0. Slot 1 is listed third,
            // so it gets position 2. Slot 2 is absent from MRUListEx and gets -1.
            Assert.Equal(new[] { 0, 2, -1 }, shellBags.ShellBagItems.Select(i => i.MruPosition));
            // BagPath for this item is just BagMRU, with no parent path in front.
            Assert.Equal("BagMRU", shellBags.ShellBagItems[2].BagPath);
            // The block signature inside the VT_BLOB and the nested Beef0004 raise no warnings.
            Assert.Empty(_infos);
            // Slot 2 raises two errors, one with an empty GUID and one without: the corrupt item
            // and its missing subkey.
            Assert.Equal(new[] { (2, false), (2, true) }, _errors.Select(e => (e.Slot, e.GUID == "")));
        }
    }
}
