/*
 * Holds one recorded run of a schedule, with its report id, total count and filter-configuration
 * modification time.
 */
using System;
namespace Zalmevan.Office365.PersistentObjects
{
	public class SchedulerRunHistory
	{		
		public  virtual int scheduleId
		{
			get;set;
		}
		
		public  virtual DateTime generatedTime
		{
			get;set;
		}
		
		public  virtual int reportId
		{
			get;set;
		}
		
		public  virtual long totalCount
		{
			get;set;
		}
		
		public  virtual DateTime lastFilterConfigurationModifiedTime
		{
			get;set;
		}
		
		/// <summary>
		/// Identity is scheduleId plus generatedTime only, so runs differing only in reportId or
		/// totalCount are equal; GetHashCode hashes the same two fields, keeping hashing
		/// consistent.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj == null) return false;
			SchedulerRunHistory schedulerRunHistory_s = (SchedulerRunHistory)obj;
			if(this.scheduleId==schedulerRunHistory_s.scheduleId && this.generatedTime==schedulerRunHistory_s.generatedTime) return true;
			else return false;
		}

		public override int GetHashCode()
		{
			return (this.scheduleId.ToString() + "|" + this.generatedTime.ToString()).GetHashCode();
		}
	}
}
