using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows;

namespace MelraRo
{
    /// <summary>
    /// Static helper for drops from the mail client; drop data is read through OutlookDataObject,
    /// using the "FileGroupDescriptor" and "FileContents" formats.
    /// </summary>
    public static class cOutlookMsgHelper
    {
        /// <summary>
        /// Tests whether the drag event contains an Outlook MAPI msg file.
        /// </summary>
        public static bool IsDragDropFromOutlook(DragEventArgs e)
        {
            // Any failure while reading the drop counts as "not mail", so this check never throws.
            try
            {
                OutlookDataObject dataObject = new OutlookDataObject(e.Data);
                string[] filenames = (string[])dataObject.GetData("FileGroupDescriptor");
                if (filenames == null || filenames.Length == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the Outlook MAPI msg files of the drag event into the folder and returns their paths.
        /// </summary>
        public static List<string> SaveMSGsFromOutlookDragDrop(DragEventArgs e, string Folder)
        {
            List<string> msgfilenames = new List<string>();
            OutlookDataObject dataObject = new OutlookDataObject(e.Data);
            // Each dropped message arrives as its own MemoryStream; the array index becomes the
            // file name.
            MemoryStream[] filecontent = (MemoryStream[])dataObject.GetData("FileContents");

            // get the real content stream of the file
            for (int i = 0; i < filecontent.Length; i++)
            {
                // Names run 0.msg, 1.msg, and so on, so an earlier drop into the same folder is
                // overwritten.
                string fullfilepath = Path.Combine(Folder, i.ToString() + ".msg");

                File.WriteAllBytes(fullfilepath, filecontent[i].ToArray());
                msgfilenames.Add(fullfilepath);
            }
            return msgfilenames;
        }
    }
}
