/*
 * The certificate manager window: lists the server certificate and the trusted and rejected
 * client certificates, and lets the user trust, reject, remove and create the server's
 * self-signed certificate.
 */
using System;
using System.Windows.Forms;

namespace Studio.ADOServer
{
    internal class CertificateManagerMainFrm : Form
    {
        /// <summary>
        /// Set from the AutoTrust: command-line argument.
        /// </summary>
        internal static bool _autoImport = false;
    }
}
