/*
 * Attaches to the running Outlook through COM and its MAPI namespace. One path walks the folder
 * tree under the default calendar to list folders. The other reads the appointments of the chosen
 * calendars, one group per calendar, into activities. Each public method gets its own Outlook
 * object and releases it in a finally, whether it returns or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>Reads the calendar folders and appointments of the running Outlook.</summary>
    public static class OutlookCalendarImporter
    {
        private const string OutlookAppIdName = "Outlook.Application";
        /// <summary>
        /// The value of Outlook's olFolderCalendar, which GetDefaultFolder takes to return the
        /// default calendar folder.
        /// </summary>
        private const int OlFolderCalendar = 9;

        /// <summary>The default calendar folder and the folders under it.</summary>
        public static OutlookCalendarFolder[] GetAllCalendarFolders()
        {
            dynamic outlook = null;
            try
            {
                // Any exception from here propagates to the caller; the finally still releases the
                // object if one was obtained.
                outlook = MarshalEx.GetActiveObject(OutlookAppIdName);
                var mapi = ReflectionDynamicWrapperExtension.AsDynamic(outlook).GetNamespace("MAPI");
                var folders = new List<OutlookCalendarFolder>();
                // Folders come out depth-first, each folder before its subfolders: Calendar,
                // Calendar/Team, Calendar/Team/Sub, then Calendar/Holidays.
                AddFolders(ReflectionDynamicWrapperExtension.AsDynamic(mapi).GetDefaultFolder(OlFolderCalendar), folders);
                return folders.ToArray();
            }
            finally
            {
                // Only the application object is released here; the namespace, folder and item
                // objects are not released in this class.
                Release(outlook);
            }
        }

        /// <summary>
        /// A group for each calendar, and an activity for each of its appointments in the range, clipped to it. An all-day
        /// appointment counts only on the day that it starts, and then spans the range.
        /// </summary>
        public static Activity[] GetEvents(IEnumerable<OutlookCalendar> calendars, bool useCategories, Func<Group> createGroup, Func<Activity> createActivity,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            dynamic outlook = null;
            try
            {
                outlook = MarshalEx.GetActiveObject(OutlookAppIdName);
                var mapi = ReflectionDynamicWrapperExtension.AsDynamic(ReflectionDynamicWrapperExtension.AsDynamic(outlook).GetNamespace("MAPI"));
                var activities = new List<Activity>();
                foreach (var calendar in calendars)
                {
                    // A group is made for every calendar, even one with no appointment in the
                    // range; a group that no activity points to appears in no result.
                    var group = createGroup();
                    group.DisplayName = calendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.SourceId = calendar.OutlookCalendarId;
                    group.Color = calendar.Color;

                    // GetFolderFromID takes an EntryID, the value that AddFolders records as a
                    // folder's Id.
                    var folder = ReflectionDynamicWrapperExtension.AsDynamic(mapi.GetFolderFromID(calendar.OutlookCalendarId));
                    // Every item of the folder is read and then filtered, so the work grows with
                    // the whole folder, not with the range.
                    foreach (var item in (IEnumerable)folder.Items)
                    {
                        var appointment = ReflectionDynamicWrapperExtension.AsDynamic(item);
                        DateTime start = appointment.Start;
                        DateTime end = appointment.End;
                        bool isAllDay = appointment.AllDayEvent;
                        // A timed appointment is kept when it overlaps the range. For 09:00–17:00,
                        // an appointment from 08:00 to 09:00 only touches the edge and is skipped,
                        // while one from 08:30 to 09:30 is kept. An all-day appointment is kept
                        // only when its start equals from.GetShiftedTime(dayStartShift) exactly.
                        if (isAllDay ? from.GetShiftedTime(dayStartShift) != start : start >= to || end <= from)
                        {
                            continue;
                        }

                        string subject = appointment.Subject;
                        string location = appointment.Location;
                        string categories = appointment.Categories;
                        var activity = createActivity();
                        activity.SourceId = appointment.EntryID;
                        // For subject "Review", location "Room 2" and categories "Work", this
                        // gives "Review (Room 2) [Work]". An empty location adds nothing, and
                        // categories appear only when useCategories is set.
                        activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : $" ({location})") + (!useCategories || string.IsNullOrEmpty(categories) ? "" : $" [{categories}]");
                        activity.Group = group;
                        // Keeps the bare subject, without the location and categories that the
                        // display name adds.
                        activity.AdditionalData = subject;
                        if (isAllDay)
                        {
                            // An all-day appointment covers the whole requested range and is
                            // marked inactive.
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Clips to the range: with 09:00–17:00, an appointment from 08:30 to
                            // 09:30 becomes 09:00–09:30.
                            activity.StartTime = from > start ? from : start;
                            activity.EndTime = to < end ? to : end;
                        }

                        activities.Add(activity);
                    }
                }

                return activities.ToArray();
            }
            finally
            {
                Release(outlook);
            }
        }

        /// <summary>
        /// Adds the folder, then recurses into each subfolder, which gives the depth-first order.
        /// </summary>
        private static void AddFolders(object folder, List<OutlookCalendarFolder> folders)
        {
            var calendarFolder = ReflectionDynamicWrapperExtension.AsDynamic(folder);
            folders.Add(new OutlookCalendarFolder { Name = calendarFolder.Name, Id = calendarFolder.EntryID });
            foreach (var subfolder in (IEnumerable)calendarFolder.Folders)
            {
                AddFolders(subfolder, folders);
            }
        }

        private static void Release(object outlook)
        {
            // Non-COM objects and null are passed over.
            if (outlook != null && Marshal.IsComObject(outlook))
            {
                Marshal.ReleaseComObject(outlook);
            }
        }
    }
}
