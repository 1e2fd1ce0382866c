/*
 * Wraps a TimeSpan that converts to and from the XML Schema duration text held in the call detail
 * string properties.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using System.Xml;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class Duration

		#region Properties

    {
        public virtual TimeSpan TimeSpan { get; set; }
        #endregion Properties

        public Duration(TimeSpan timeSpan)
        {
            this.TimeSpan = timeSpan;
        }
        public Duration(string duration)
        {
            // For example, "PT1M30S" parses to 90 seconds; text not in that format makes
            // XmlConvert throw.
            this.TimeSpan = XmlConvert.ToTimeSpan(duration);
        }
        public override string ToString()
        {
            return XmlConvert.ToString(this.TimeSpan);
        }
    }

}
