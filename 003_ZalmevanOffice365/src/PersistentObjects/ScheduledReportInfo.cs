/*
 * Stores one report schedule: name, creation date, report ids held as one string, timing fields,
 * export format and zip option, mail settings, export location, filter text and the addedBy id.
 * The timing, format and mail-as fields are bare integer codes with no range checks here.
 * Properties are virtual, and the empty constructor is for NHibernate.
 */
using System;

namespace Zalmevan.Office365.PersistentObjects
{
    public class ScheduledReportInfo
    {
        public virtual int id
        { get; set; }

        public virtual string name
        { get; set; }

        public virtual DateTime createdDate
        { get; set; }

        public virtual string description
        { get; set; }

        public virtual string reportIds
        { get; set; }

        public virtual int scheduleType
        { get; set; }

        public virtual string time
        { get; set; }

        public virtual int days
        { get; set; }

        public virtual int date
        { get; set; }

        public virtual int months
        { get; set; }

        public virtual int exportFormat
        { get; set; }

        public virtual bool zipOutput
        { get; set; }

        public virtual string mailTo
        { get; set; }

        public virtual string mailSubject
        { get; set; }

        public virtual string mailBody
        { get; set; }

        public virtual int mailReportAs
        { get; set; }

        public virtual string exportLocation
        { get; set; }

        public virtual string filter
        { get; set; }

        public virtual long addedBy
        { get; set; }

        public ScheduledReportInfo() { }
    }
}
