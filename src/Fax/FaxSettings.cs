/*
 * Stores the app's settings in a single settings.json file in FLog.Dir. FaxSettings holds the
 * options and the list of copiers, and loads and saves them through JavaScriptSerializer. Each
 * copier's password is kept only in encrypted form, usable by the current Windows user. SaveFolder
 * checks that a folder is writable and falls back to one under Documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Syderio.Fax
{
    /// <summary>설정 — 프로그램 폴더의 settings.json 한 파일</summary>
    internal class FaxSettings
    {
        // Mode: 0=가져오고 함에서 정리, 1=가져오고 함에도 보관, 2=복사기 함에만 보관 (InstallWork의 안내 문구 순서)
        public static readonly string[] ModeNames = { "가져오고 함에서 정리", "가져오고 함에도 보관", "복사기 함에만 보관" };

        /// <summary>
        /// Default save folder under Documents; the setup flow can check it with SaveFolder.Pick.
        /// </summary>
        public string Folder = SaveFolder.Fallback("Fax Tree");
        public int FaxPort = 8890;
        public int IntervalMin = 5;
        /// <summary>
        /// Index into ModeNames, so it must stay between 0 and 2.
        /// </summary>
        public int Mode = 0;
        public string PcIp = "";
        public string BookName = "Fax Tree";
        public string FileFormat = "Pdf";
        public string PrintMode = "Interrupt";
        /// <summary>
        /// The first 16 hex characters of a new GUID; each new FaxSettings gets a different value,
        /// and Load replaces it with the stored one when the file has it.
        /// </summary>
        public string DavPw = Guid.NewGuid().ToString("N").Substring(0, 16);   // 복사기가 이 PC로 보낼 때 쓰는 비밀번호 (설치마다 새로)
        public List<FaxCopier> Copiers = new List<FaxCopier>();

        /// <summary>
        /// Kept in the same per-user folder as the log and installed exe.
        /// </summary>
        static string FilePath { get { return Path.Combine(FLog.Dir, "settings.json"); } }

        public static bool Exists { get { return File.Exists(FilePath); } }

        public static FaxSettings Load()
        {
            try
            {
                // Deserialization starts from new FaxSettings, so keys missing from the file keep
                // their field defaults.
                if (Exists) return new JavaScriptSerializer().Deserialize<FaxSettings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new FaxSettings();
            }
            catch (Exception e) { FLog.W("설정 읽기 실패: " + e.Message); }
            // A missing or unreadable file both return defaults, so callers never see null.
            return new FaxSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(FLog.Dir);
            // Writing to a .tmp file first leaves the current file untouched if serializing or
            // writing fails.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
            // File.Move will not overwrite an existing file, so the old file is deleted first.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }

        /// <summary>
        /// Errors are ignored.
        /// </summary>
        public static void Delete() { try { File.Delete(FilePath); } catch { } }
    }

    /// <summary>설정에 든 복사기 한 대</summary>
    internal class FaxCopier
    {
        /// <summary>
        /// AbbrNo and EntryName identify this PC's entry in that copier's address book.
        /// </summary>
        public string Ip = "", Name = "", Maker = "", User = "", AbbrNo = "", EntryName = "";
        public bool Push = true;        // 복사기가 이 PC로 보내 줌 (설정 창이 넣는 복사기는 모두 이것)
        public bool SindohBox;          // 신도리코 팩스함에서 가져옴
        public string BoxNo = "";
        /// <summary>
        /// Base64 of DPAPI-protected bytes; only this field is written to settings.json.
        /// </summary>
        public string PwData = "";      // 이 사용자만 풀 수 있게 감싼 비밀번호

        /// <summary>
        /// Excluded from JSON, so the plain password is never serialized.
        /// </summary>
        [ScriptIgnore]
        public string Pw
        {
            get
            {
                // An empty PwData means no password is stored.
                if (PwData == "") return "";
                // Decryption under another Windows user or with damaged data fails, and the getter
                // then returns empty text instead of throwing.
                try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(PwData), null, DataProtectionScope.CurrentUser)); }
                catch { return ""; }
            }
        }

        public void SetPw(string pw)
        {
            // Null or empty input clears the stored password rather than encrypting empty text.
            PwData = string.IsNullOrEmpty(pw) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), null, DataProtectionScope.CurrentUser));
        }
    }

    /// <summary>저장 폴더 — 쓸 수 있는지 보고, 못 쓰면 문서 폴더 아래로</summary>
    internal static class SaveFolder
    {
        /// <summary>
        /// Writable means the folder can be created and a probe file can be written and deleted in
        /// it.
        /// </summary>
        public static bool CanWrite(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // The GUID in the name keeps the probe from colliding with an existing file.
                string p = Path.Combine(folder, ".write_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(p, "ok");
                File.Delete(p);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Documents plus name; the folder is not created here.
        /// </summary>
        public static string Fallback(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name);
        }

        /// <summary>
        /// Returns the first writable choice; if neither works, it returns the original folder with
        /// moved false, so callers cannot take moved false to mean writable.
        /// </summary>
        public static string Pick(string folder, string name, out bool moved)
        {
            moved = false;
            if (CanWrite(folder)) return folder;
            string fb = Fallback(name);
            if (!CanWrite(fb)) return folder;
            moved = true;
            return fb;
        }
    }
}
