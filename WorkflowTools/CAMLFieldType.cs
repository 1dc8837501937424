using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

namespace WorkflowTools
{
    /// <summary>
    /// CAML FieldTypes - not sure if this is complete or not
    /// </summary>
    public enum CAMLFieldType
    {
        /// <summary>
        /// Starts at 1, so default(CAMLFieldType) is 0 and names no member; inserting a member
        /// renumbers every later one.
        /// </summary>
        Attachments = 1,
        Boolean,
        Choice,
        Computed,
        Counter,
        CrossProjectLink,
        Currency,
        DateTime,
        File,
        Guid,
        Integer,
        Lookup,
        ModStat,
        MultiChoice,
        Note,
        Number,
        Recurrence,
        Text,
        Threading,
        URL,
        User
    }
}
