/*
 * Declares a two-method contract under a fixed Guid for COM interop: one method sends mail built
 * from strings, flags and a port, the other takes no arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace CYVATRA.SendEmailApplication
{
    [Guid("F3873BF3-0078-4071-9A68-29F7B4355E3D")]
    public interface ISendEmail
    {
        void SendEmailMessage(string arrTo, string arrCC, string arrBCC, string inSMTPServer, string strFrom, int inPort, string arrAttachments, bool inSSL, bool inRequireAuth, string inBody, string strSubject, string inSMTPUsername, string inPassword, bool IsHtml);
        void CreateMail();
    }
}
