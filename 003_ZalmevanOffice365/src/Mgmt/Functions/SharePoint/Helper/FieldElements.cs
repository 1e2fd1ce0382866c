/*
 * Holds the attributes of a SharePoint field and renders them through reflection as one
 * space-separated attribute string.
 */
using System;
using System.Reflection;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper
{
    public class FieldElements
    {
        public string Title { get; set; }
        public string DisplayName { get; set; }
        public string Type  { get; set; }
        public string Description { get; set; }
        public int MaxLength { get; set; }
        public int Max { get; set; }

        public int Min { get; set; }

        public int NumLines { get; set; }
        public string Required  { get; set; }
        public string UnlimitedLengthInDocumentLibrary { get; set; }

        public static string ConvertToFieldString(FieldElements sharepointField)
        {
            string fieldString = "";
            PropertyInfo[] properties = sharepointField.GetType().GetProperties();

            foreach (PropertyInfo field in properties)
            {
                // Each public property becomes Name='value' plus a space, e.g. Title='Age'
                // DisplayName='' … MaxLength='0' …, so unset strings give '', unset ints give '0',
                // and the result ends with a space.
                fieldString += $"{field.Name}='{field.GetValue(sharepointField, null)}' ";
            }

            return fieldString;
        }


    }
}
