/*
 * Holds EventFiring records, each with a file URL, a fire time and item XML, keyed by a file
 * location string through an internal indexer and internal add and remove methods over
 * NameObjectCollectionBase.
 */
using System;
using System.Collections.Specialized;
using Microsoft.SharePoint;

namespace WorkflowTools
{
    class EventFiringsCollection : NameObjectCollectionBase
    {
        internal EventFiring this[string fileLoc]
        {
            // Returns null when no entry has this key; the base collection compares keys
            // case-insensitively and allows duplicate adds, and then the first match is returned.
            get { return (EventFiring)BaseGet(fileLoc); }
        }

        internal void Remove(string fileLoc)
        {
            BaseRemove(fileLoc);
        }

        internal void Add(string fileLoc, EventFiring evt)
        {
            BaseAdd(fileLoc, evt);
        }
    }

    class EventFiring
    {
        internal string fileUrl;
        internal DateTime eventFireTime;
        internal string itemXml;
    }
}
