/*
 * Holds a fixed warning banner that is built once as a static readonly string. Each text line ends
 * with the platform's line break, and separator rules frame the text.
 */
using System;

namespace AX.Verifier
{
    internal static class CliConfiguration
    {
        public static readonly string PrerollMessage = String.Concat(
            "=============================| Attention |===============================", Environment.NewLine,
            "  This is a prototype version only and not allowed for productive usage.", Environment.NewLine,
            "  Siemens takes no liability for damages or injuries that might result", Environment.NewLine,
            "  in improper usage.", Environment.NewLine,
            "  Please keep this prototype and all information about it confidential.", Environment.NewLine,
            "=========================================================================", Environment.NewLine);
    }
}
