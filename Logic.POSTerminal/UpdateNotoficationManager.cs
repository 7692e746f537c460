using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Менеджер, який перевіряє з інтервалом раз на день (при відкритті першої каси на зміні) оновлення версії платформи
    /// </summary>
    public static class UpdateNotoficationManager
    {
        private static readonly Regex VersionParser = new Regex(@"(\d+)\.(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled | RegexOptions.Singleline);
        private static DateTime _lastCheckDate = DateTime.MinValue;

        /// <summary>
        /// Попередимо що є більш свіжа версія і необхідно поновити платформу якщо відповідь НЕ NULL
        /// </summary>
        public static string Run()
        {
            // At most one remote check per 24 hours; the first call after startup always checks
            // because the date starts at MinValue.
            if (_lastCheckDate.AddDays(1) >= DateTime.Now) return null;
            // The check time is recorded before the request, so a failed or slow check still waits
            // a full day before retrying.
            _lastCheckDate = DateTime.Now;

            try
            {
                string versionInfo = GetVersion();
                if (CompareVersion(versionInfo)) return versionInfo;
            }
            catch { }

            return null;
        }

        private static string GetVersion()
        {
            // Sets a process-wide setting, so it changes the allowed protocols for every
            // WebRequest in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var request = WebRequest.Create((string)Core.Config.Values["VersionUrl"]);
            request.Method = "GET";
            // Timeout is in milliseconds: 10000 is 10 seconds.
            request.Timeout = 10000;

            using (var stream = request.GetResponse().GetResponseStream())
            using (var sr = new StreamReader(stream))
                return sr.ReadToEnd();
        }

        private static bool CompareVersion(string serverVersion)
        {
            // True only when the server version is strictly newer than the local one.
            return CompareVersions(serverVersion, Core.Config.PlatformInfo.GetVersion()) > 0;
        }

        /// <summary>
        /// Порівняння версії в нечіткому форматі
        /// 
        /// Формат передачі параметрів нечіткий але викоритовується формат:
        /// N.N.N.N
        /// Для порівняння відкидаються NotNumber символи
        /// Порівняння відбувається пооперандно зліва направо від "старшого" до "молодшого"
        /// </summary>
        /// <returns>Лівий операнд менший - (мінус),
        /// Рівні - (0),
        /// Більше - (плюс)</returns>
        private static int CompareVersions(string version1, string version2)
        {
            if (string.IsNullOrWhiteSpace(version1)) throw new ArgumentNullException("version1");
            if (string.IsNullOrWhiteSpace(version2)) throw new ArgumentNullException("version2");

            var versions1 = VersionParser.Matches(version1);
            // Exactly one N.N.N.N match is required; text with two such versions is rejected. Five
            // groups means the whole match plus four numbers.
            if (versions1.Count != 1 || versions1[0].Groups.Count != 5) throw new ArgumentException("version1: " + version1);

            var versions2 = VersionParser.Matches(version2);
            if (versions2.Count != 1 || versions2[0].Groups.Count != 5) throw new ArgumentException("version2: " + version2);

            for (int i = 1; i < versions1[0].Groups.Count; i++)
            {
                // A part too large for Int32 throws OverflowException.
                int order1 = Convert.ToInt32(versions1[0].Groups[i].Value);
                int order2 = Convert.ToInt32(versions2[0].Groups[i].Value);

                if (order1 < order2) return -1;
                if (order1 > order2) return 1;
            }

            return 0;
        }
    }
}
