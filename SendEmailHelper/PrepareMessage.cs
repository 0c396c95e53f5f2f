/*
 * Exposes a static entry point that fills blank text fields with a space, attaches each
 * semicolon-separated file, addresses one recipient and opens a MAPI mail popup. It returns 0 on
 * success, or shows the exception message and returns -1.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace SendEmailHelper
{
    public class PrepareMessage
    {
        private static bool DEBUG_MODE = false;

        /// <summary>
        /// Each argument is marshalled as an ANSI BSTR, so a native caller passes strings in that
        /// form.
        /// </summary>
        public static int GetMessage([MarshalAs(UnmanagedType.AnsiBStr)] string recipent, [MarshalAs(UnmanagedType.AnsiBStr)] string subject, [MarshalAs(UnmanagedType.AnsiBStr)] string body, [MarshalAs(UnmanagedType.AnsiBStr)] string files)
        {
            if (DEBUG_MODE)
            {
                MessageBox.Show("receipient: " + recipent + "\nsubject: " + subject + "\nbody: " + body + "\nfile: " + files, "SendEmailHelper.GetMessage");
            }
            // A null or empty recipient, subject or body becomes a single space before reaching
            // MAPI.
            if (string.IsNullOrEmpty(recipent)) recipent = " ";
            if (string.IsNullOrEmpty(subject)) subject = " ";
            if (string.IsNullOrEmpty(body)) body = " ";

            try
            {
                var mapi = new MAPI();
                if (!string.IsNullOrEmpty(files))
                {
                    // Split keeps empty entries, so "a.pdf;" also passes an empty string to
                    // AddAttachment.
                    foreach (var file in files.Split(';'))
                    {
                        mapi.AddAttachment(file);
                    }
                }
                mapi.AddRecipientTo(recipent);
                mapi.SendMailPopup(subject, body);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Wysyłka maila: " + ex.Message, "SendEmailHelper.GetMessage");
                // Any exception from creating, attaching, addressing or sending ends here with -1.
                return -1;
            }

            if (DEBUG_MODE) MessageBox.Show("Wszystko okej", "SendEmailHelper.GetMessage");
            return 0;
        }
    }
}
