/*
 * Loads a tab-separated text file that maps numeric ids to a version string and a comma-separated
 * list of MTCC version patterns, then answers compatibility checks against those patterns.
 * MatisseVersion parses the file once, in its constructor, into a MatisseVersionTable keyed by id.
 * GetVersion returns a placeholder "unknown" entry for ids that are not in the table. Each entry
 * compares a target version against its patterns segment by segment.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Branoria.RapidScope.Lsi
{
    public class MatisseVersion
    {
        public readonly string DefaultVersionFilePath;
        public string VersionFilePath { get; private set; }

        public MatisseVersionTable _table;

        #region Constructors
        public MatisseVersion()
        {
            // The default file is MatisseVersion.txt in the folder of the executing assembly.
            DefaultVersionFilePath = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, "MatisseVersion.txt");
            VersionFilePath = DefaultVersionFilePath;
            // Parsing runs inside the constructor, so a missing or unreadable file throws here and
            // no object is built.
            _table = ParseVersionFile(VersionFilePath);

        }

        public MatisseVersion(string versionFilePath)
        {
            // This overload never assigns DefaultVersionFilePath, so that field stays null.
            VersionFilePath = versionFilePath;
            _table = ParseVersionFile(VersionFilePath);
        }
        #endregion

        #region Private Functions

        protected MatisseVersionTable ParseVersionFile(string filePath)
        {
            MatisseVersionTable versionTable = new MatisseVersionTable();
            using (var file = new StreamReader(filePath))
            {
                while (!file.EndOfStream)
                {
                    var line = file.ReadLine();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    // Lines starting with "#" are treated as comments.
                    if (!line.StartsWith("#"))
                    {
                        // Expected columns are id, version and MTCC list. A line with fewer than
                        // three fields throws IndexOutOfRangeException. Example:
                        // "0x1A\t2.3\t1.2.XX,1.3.4" gives id 26.
                        var strArr = line.Split('\t');
                        uint id;
                        if (strArr[0].StartsWith("0x"))
                        {
                            // With base 16, Convert.ToUInt32 accepts the "0x" prefix.
                            id = Convert.ToUInt32(strArr[0], 16);
                        }
                        else
                        {
                            id = Convert.ToUInt32(strArr[0]);
                        }
                        var matisseVersion = strArr[1];
                        var mtccVersions = strArr[2];
                        // separate MTCC versions
                        versionTable.AddMatisseId(id, matisseVersion, mtccVersions);
                    }
                }
            }
            return versionTable;
        }
        #endregion

        

        public MatisseVersionTable GetVersionTable()
        {
            return _table;
        }
    }

    public class MatisseVersionTable : Dictionary<uint, MatisseVersionAndCompilerVersion>
    {
        public void AddMatisseId(uint id, string matisseVersion, string mtccVersions)
        {
            var strArrMtcc = mtccVersions.Split(',').ToList<string>();
            var verNcompilerVer = new MatisseVersionAndCompilerVersion(matisseVersion, strArrMtcc);
            // Uses the indexer rather than Add, so a duplicate id keeps the last line read instead
            // of throwing.
            this[id] = verNcompilerVer;
        }

        public MatisseVersionAndCompilerVersion GetVersion(uint matisseVersionId)
        {
            if (!ContainsKey(matisseVersionId))
            {
                // The "unknown" pattern makes IsVersionCompatible return false, so every
                // compatibility check on this placeholder fails.
                return new MatisseVersionAndCompilerVersion("unknown", new List<string>() { "unknown" });
            }
            return this[matisseVersionId];
        }
    }

    public class MatisseVersionAndCompilerVersion : Tuple<string, List<string>>
    {
        public MatisseVersionAndCompilerVersion(string matisseVersion, List<string> mtccVersionList) : base(matisseVersion, mtccVersionList)
        {
        }
        public string MatisseVersion
        {
            get
            {
                return Item1;
            }
        }

        public List<string> MtccVersionList
        {
            get
            {
                return Item2;
            }
        }

        /// <summary>
        /// Returns true as soon as any pattern matches. An empty list gives false.
        /// </summary>
        public bool IsMtccVersionCompatible(string mtccVersion)
        {
            foreach (var version in MtccVersionList)
            {
                if (IsVersionCompatible(version, mtccVersion))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the segments of refVersion are walked, and "XX" matches anything. Example: "1.2.XX"
        /// against "1.2a.7" compares 1 with 1 and 2 with 2, then skips XX, so the result is true.
        /// "1.2.3" against "1.2" fails because the target runs out. Extra target segments are
        /// ignored, so "1.2" matches "1.2.9".
        /// </summary>
        private bool IsVersionCompatible(string refVersion, string targetVersion)
        {
            var refVersionArr = refVersion.Split('.');
            var targetVersionArr = targetVersion.Split('.');
            for (int i = 0; i < refVersionArr.Count(); i++)
            {
                if (refVersionArr[i] == "unknown")
                {
                    return false;
                }
                if (!refVersionArr[i].Equals("XX"))
                {
                    if (i >= targetVersionArr.Length)
                    {
                        return false;
                    }
                    // compare number only
                    if (RetrieveNumber(refVersionArr[i]) != RetrieveNumber(targetVersionArr[i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private int RetrieveNumber(string str)
        {
            var regex = new Regex(@"(\d+)");;
            // Takes the first run of digits, so "rc3" gives 3. A segment with no digits makes
            // Convert.ToInt32 throw FormatException.
            return Convert.ToInt32(regex.Match(str).Groups[1].Value);
        }
    }
}
