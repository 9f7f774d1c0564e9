// Stand-in for a running Outlook, reached through MarshalEx.GetActiveObject("Outlook.Application").
// Its default calendar folder, with its subfolders and appointments, comes from the JSON data file that
// the OUTLOOK_DATA environment variable names; without one, Outlook is not running.
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Newtonsoft.Json;

namespace OutlookStandIn
{
    [ProgId("Outlook.Application")]
    public class OutlookApplication
    {
        public const string DataFileVariable = "OUTLOOK_DATA";

        private readonly OutlookFolder calendar;

        public OutlookApplication()
        {
            var dataFile = Environment.GetEnvironmentVariable(DataFileVariable);
            if (string.IsNullOrEmpty(dataFile) || !File.Exists(dataFile))
                throw MarshalEx.NotRunning();
            calendar = JsonConvert.DeserializeObject<OutlookFolder>(File.ReadAllText(dataFile));
        }

        /// <summary>
        /// The type argument is ignored; Outlook's GetNamespace accepts only "MAPI".
        /// </summary>
        public OutlookNameSpace GetNamespace(string type) => new OutlookNameSpace(calendar);
    }

    public class OutlookNameSpace
    {
        private const int OlFolderCalendar = 9;
        private readonly OutlookFolder calendar;

        public OutlookNameSpace(OutlookFolder calendar) => this.calendar = calendar;

        /// <summary>
        /// Only olFolderCalendar (9) is served; Outlook also returns the inbox, contacts and other
        /// default folders.
        /// </summary>
        public OutlookFolder GetDefaultFolder(int folderType) =>
            folderType == OlFolderCalendar ? calendar : throw new COMException("The folder does not exist.");

        public OutlookFolder GetFolderFromID(string entryId) =>
            Find(calendar, entryId) ?? throw new COMException($"The folder {entryId} does not exist.");

        /// <summary>
        /// Searches only the calendar and its subfolders, whereas Outlook finds a folder anywhere
        /// in the store by its EntryID.
        /// </summary>
        private static OutlookFolder Find(OutlookFolder folder, string entryId) =>
            folder.EntryID == entryId ? folder : folder.Folders.Select(f => Find(f, entryId)).FirstOrDefault(f => f != null);
    }

    public class OutlookFolder
    {
        public string Name { get; set; }
        public string EntryID { get; set; }
        public List<OutlookFolder> Folders { get; set; } = new List<OutlookFolder>();
        public List<OutlookAppointment> Items { get; set; } = new List<OutlookAppointment>();
    }

    public class OutlookAppointment
    {
        public string EntryID { get; set; }
        public string Subject { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDayEvent { get; set; }
        public string Location { get; set; }

        /// <summary>The appointment's categories, separated by ", ".</summary>
        public string Categories { get; set; }
    }
}
