/*
 * Passes a message to the mail program through Simple MAPI so that it opens a new-message window.
 * Callers first queue recipients and attachments, then call SendMailPopup. It copies both lists
 * into unmanaged arrays, points the message at them, calls MAPISendMail and frees the arrays
 * afterwards. The lists are never cleared, so a second send from one instance carries every
 * earlier entry again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SendEmailHelper
{
    // Simple MAPI: przekazuje wiadomość programowi pocztowemu (MAPI32.DLL), który pokazuje okno nowej wiadomości
    public class MAPI
    {
        private const int SUCCESS_SUCCESS = 0;
        /// <summary>
        /// SendMailPopup ORs the logon-UI and dialog flags together, giving 1 | 8 = 9, so the mail
        /// program shows the message for editing instead of sending it directly.
        /// </summary>
        private const int MAPI_LOGON_UI = 0x00000001;
        private const int MAPI_DIALOG = 0x00000008;
        private const int MAPI_TO = 1;

        private readonly List<MapiRecipDesc> recipients = new List<MapiRecipDesc>();
        private readonly List<MapiFileDesc> attachments = new List<MapiFileDesc>();

        /// <summary>
        /// Field order and types must match the native message structure, because MAPISendMail
        /// reads it by layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int ulReserved;
            public string lpszSubject;
            public string lpszNoteText;
            public string lpszMessageType;
            public string lpszDateReceived;
            public string lpszConversationID;
            public int flFlags;
            public IntPtr lpOriginator;
            public int nRecipCount;
            public IntPtr lpRecips;
            public int nFileCount;
            public IntPtr lpFiles;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiRecipDesc
        {
            public int ulReserved;
            public int ulRecipClass;
            public string lpszName;
            public string lpszAddress;
            public int ulEIDSize;
            public IntPtr lpEntryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiFileDesc
        {
            public int ulReserved;
            public int flFlags;
            public int nPosition;
            public string lpszPathName;
            public string lpszFileName;
            public IntPtr lpFileType;
        }

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr lhSession, IntPtr ulUIParam, MapiMessage lpMessage, int flFlags, int ulReserved);

        public void AddRecipientTo(string address)
        {
            recipients.Add(new MapiRecipDesc { ulRecipClass = MAPI_TO, lpszName = address, lpszAddress = "SMTP:" + address });
        }

        public void AddAttachment(string path)
        {
            // Position -1 leaves the attachment's place in the body to the mail program, and only
            // the full path is filled in.
            attachments.Add(new MapiFileDesc { nPosition = -1, lpszPathName = path });
        }

        public void SendMailPopup(string subject, string body)
        {
            var message = new MapiMessage { lpszSubject = subject, lpszNoteText = body };
            message.nRecipCount = recipients.Count;
            message.lpRecips = ToNative(recipients);
            message.nFileCount = attachments.Count;
            message.lpFiles = ToNative(attachments);
            try
            {
                // A null session and a null window handle are passed, so MAPI logs on and shows
                // its dialog without a parent window.
                int error = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
                if (error != SUCCESS_SUCCESS)
                {
                    throw new Exception("MAPISendMail zwróciło błąd MAPI nr " + error);
                }
            }
            finally
            {
                // This runs even when MAPISendMail fails or throws, so the unmanaged arrays are
                // released on every path.
                FreeNative<MapiRecipDesc>(message.lpRecips, recipients.Count);
                FreeNative<MapiFileDesc>(message.lpFiles, attachments.Count);
            }
        }

        // tablica struktur w pamięci niezarządzanej, jak jej oczekuje MAPISendMail
        private static IntPtr ToNative<T>(List<T> items)
        {
            int size = Marshal.SizeOf(typeof(T));
            // Elements are laid end to end, e.g. three recipients take 3 * size bytes and element
            // 2 starts at array + 2 * size.
            IntPtr array = Marshal.AllocHGlobal(size * items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                // false is passed because the memory is new and holds no earlier structure to
                // free.
                Marshal.StructureToPtr(items[i], array + i * size, false);
            }
            return array;
        }

        private static void FreeNative<T>(IntPtr array, int count)
        {
            int size = Marshal.SizeOf(typeof(T));
            for (int i = 0; i < count; i++)
            {
                // This frees the strings that StructureToPtr allocated for each element before the
                // block itself is released.
                Marshal.DestroyStructure(array + i * size, typeof(T));
            }
            Marshal.FreeHGlobal(array);
        }
    }
}
