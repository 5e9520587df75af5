// Stand-in for the maker's CVHelper library (code validation), which can't be had. A parent process is trusted only
// when the developer bypass is on (environment variable EVRITRA_VANTAGE_BYPASS_CV=1) or its file is signed by Evritra
// with a certificate that verifies; nothing unsigned passes.
namespace Evritra.Vantage.Utilities.CVHelper
{
    using System;
    using System.Diagnostics;

    public static class CvHelper
    {
        internal static bool BypassCv { get; private set; }

        public static void SetBypassCv(bool bypass)
        {
            BypassCv = bypass;
        }

        public static bool ShouldBypassCv() => Environment.GetEnvironmentVariable("EVRITRA_VANTAGE_BYPASS_CV") == "1";

        public static bool IsInternalHost() => Debugger.IsAttached;
    }
}

namespace Evritra.Vantage.Utilities.CVHelper.Validation
{
    using System;
    using System.Diagnostics;
    using System.Security.Cryptography.X509Certificates;
    using Evritra.VantageService.Utilities;

    public static class ProcessValidation
    {
        public static bool IsParentProcessTrusted(this Process process)
        {
            if (CvHelper.BypassCv)
            {
                return true;
            }

            try
            {
                var file = Process.GetProcessById(process.ParentProcessId()).MainModule.FileName;
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)))
                {
                    return certificate.Verify() && certificate.Subject.Contains("O=Evritra");
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
