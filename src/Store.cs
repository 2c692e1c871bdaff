/*
 * Saves and loads the planner state as XML in the user's local application data folder, and
 * manages an entry that starts the planner at sign-in. Validate runs on every load and save, so
 * bad data is never returned and never written. Save writes a staged file and then swaps it in,
 * keeping the previous file as planner.xml.bak. Load refuses to start empty when only the backup
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace WeekDesk
{
    public sealed class Plan
    {
        public string Id, Date, Title;
        /// <summary>
        /// Date is yyyy-MM-dd; Validate requires 0 &lt;= Start &lt; End &lt;= 1440.
        /// </summary>
        public int Start, End;     // minutes from midnight
        public bool Done;
    }

    // Kept as a plain serializable type so an existing %LOCALAPPDATA% XML file deserializes cleanly.
    public sealed class PlannerState
    {
        /// <summary>
        /// An empty or missing TermStart means preview mode; otherwise it must parse as yyyy-MM-dd.
        /// </summary>
        public string TermStart;
        public double Left, Top, Width, Height;
        /// <summary>
        /// XmlSerializer omits Theme when it equals the declared default of 0.
        /// </summary>
        [System.ComponentModel.DefaultValue(0)]
        public int Theme;
        /// <summary>
        /// XmlSerializer constructs the object before filling fields, so a file without this
        /// element keeps 0.90.
        /// </summary>
        public double PaperOpacity = 0.90;
        public List<Plan> Plans = new List<Plan>();
        public List<CourseWeek> CourseWeeks = new List<CourseWeek>();
    }

    internal static class Store
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal const string Profile = "WeekDesk.Share";
        private const string RunName = "WeekDesk.Share.Planner";

        /// <summary>
        /// Built once and reused, since constructing an XmlSerializer is costly.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PlannerState));

        private static string DataFile
        {
            get
            {
                // Directory override for tests.
                string directory = TestDirectory ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Profile);
                return Path.Combine(directory, "planner.xml");
            }
        }

        private static bool ValidDate(string text)
        {
            DateTime ignored;
            return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored);
        }

        private static void Validate(PlannerState state)
        {
            // Null lists or a malformed TermStart fail here with InvalidDataException.
            if (state == null || state.Plans == null || state.CourseWeeks == null ||
                (!String.IsNullOrEmpty(state.TermStart) && !ValidDate(state.TermStart)))
                throw new InvalidDataException("学期或计划数据无效。");
            // The negated comparisons also reject NaN opacity. Zero width or height passes.
            if (!(state.PaperOpacity >= 0) || !(state.PaperOpacity <= 1) ||
                state.Width < 0 || state.Height < 0 || !IsFinite(state.Width) || !IsFinite(state.Height) ||
                !IsFinite(state.Left) || !IsFinite(state.Top))
                throw new InvalidDataException("窗口设置无效。");
            HashSet<string> planIds = new HashSet<string>(), customWeeks = new HashSet<string>();
            foreach (CourseWeek week in state.CourseWeeks)
            {
                // Custom-week Mondays must parse, be unique and fall on a Monday. Each week then
                // checks its own contents.
                if (week == null || !ValidDate(week.Monday) || !customWeeks.Add(week.Monday) ||
                    DateTime.ParseExact(week.Monday, "yyyy-MM-dd", CultureInfo.InvariantCulture).DayOfWeek != DayOfWeek.Monday)
                    throw new InvalidDataException("自定义课表的日期无效或重复。");
                week.Validate();
            }
            foreach (Plan item in state.Plans)
            {
                // planIds collects the plan Ids, so duplicate Ids are rejected along with
                // blank titles, bad dates and out-of-range times.
                if (item == null || String.IsNullOrWhiteSpace(item.Id) || !planIds.Add(item.Id) ||
                    String.IsNullOrWhiteSpace(item.Title) || !ValidDate(item.Date) ||
                    item.Start < 0 || item.End > 24 * 60 || item.Start >= item.End)
                    throw new InvalidDataException("计划的内容、时间或编号无效。");
            }
        }
        private static bool IsFinite(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }

        /// <summary>Loads planner.xml, returning an empty state if none exists.</summary>
        public static PlannerState Load()
        {
            string path = DataFile;
            FileStream opened;
            try
            {
                opened = File.OpenRead(path);
            }
            catch (DirectoryNotFoundException)
            {
                // A missing folder means no data has been saved yet.
                return new PlannerState();
            }
            catch (FileNotFoundException)
            {
                // A lost primary file must be explicit; never silently abandon the last backup.
                if (File.Exists(path + ".bak"))
                    throw new InvalidDataException("计划文件缺失，可从备份恢复：" + path + ".bak");
                // Only when both files are absent does loading start with empty state.
                return new PlannerState();
            }
            using (FileStream stream = opened)
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { XmlResolver = null }))
            {
                XmlDeserializationEvents events = new XmlDeserializationEvents();
                // Unknown elements abort loading with InvalidDataException instead of being
                // skipped. Unknown attributes are not covered by this handler.
                events.OnUnknownElement = delegate
                {
                    throw new InvalidDataException("计划文件使用了无法识别的格式。");
                };
                PlannerState state = (PlannerState)Serializer.Deserialize(reader, events);
                Validate(state);
                return state;
            }
        }

        /// <summary>Saves atomically. The old complete file survives any failure before File.Replace.</summary>
        public static void Save(PlannerState state)
        {
            // Validation comes first, so invalid state never reaches disk.
            Validate(state);
            string path = DataFile;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique name in the same folder lets the staged file be swapped in by Replace or
            // Move.
            string staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than overwrite an existing file. Flush(true) pushes the
                // data through to disk before the swap.
                using (FileStream stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    Serializer.Serialize(stream, state);
                    stream.Flush(true);
                }
                // Replace swaps in the new file and keeps the previous one as .bak. The first save
                // has nothing to replace, so it moves instead.
                if (File.Exists(path))
                    File.Replace(staged, path, path + ".bak");
                else
                    File.Move(staged, path);
            }
            finally
            {
                // Removes the staged file only when an error left it behind.
                if (File.Exists(staged)) File.Delete(staged);
            }
        }

        private static string StartupCommand
        {
            // The quoted path is compared against the registry value and written into it.
            get { return "\"" + Environment.ProcessPath + "\""; }
        }

        /// <summary>True if the current-user Run entry points at this executable.</summary>
        public static bool IsStartupEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && String.Equals(key.GetValue(RunName) as string, StartupCommand, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Adds or removes the HKCU Run entry. No elevation required.</summary>
        public static void SetStartup(bool enabled)
        {
            if (enabled)
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                    key.SetValue(RunName, StartupCommand, RegistryValueKind.String);
            else
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (key != null) key.DeleteValue(RunName, false);
        }

        // Hermetic test support; production always uses the current user's LocalAppData folder.
        internal static string TestDirectory = null;
    }
}
