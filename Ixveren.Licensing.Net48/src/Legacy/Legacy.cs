using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Ixveren.Licensing.Net48.Storage;

namespace Ixveren.Licensing.Net48.Legacy
{
    /// <summary>Email and password as the CAD products' own login files store them.</summary>
    public sealed record LegacyCredentials(string Email, string Password)
    {
        /// <summary>
        /// Leaves the password out, so logging a credential does not expose it.
        /// </summary>
        public override string ToString() { return "legacy login " + this.Email; }
    }

    /// <summary>
    /// The CAD products' own login files. They are read, never modified; they are deleted only on an explicit request.
    /// </summary>
    public sealed class LegacyFiles
    {
        private readonly string folderName;

        private readonly IReadOnlyList<string> roots;

        /// <summary>
        /// Both places the CAD products look: Personal and ApplicationData. A file is read only from one of these folders.
        /// </summary>
        public LegacyFiles(string folderName = "IxverenCAD", IReadOnlyList<string> roots = null)
        {
            this.folderName = folderName;
            this.roots = roots ?? new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            };
        }

        /// <summary>
        /// An unset special folder comes back as an empty string and is skipped.
        /// </summary>
        private IEnumerable<string> Folders { get { return this.roots.Where(r => !string.IsNullOrEmpty(r)).Select(r => Path.Combine(r, this.folderName)); } }

        /// <summary>The login the CAD products stored, or <c>null</c> if there is none (or it is not an email and a password).</summary>
        public LegacyCredentials ReadCredentials()
        {
            foreach (string folder in this.Folders)
            {
                LegacyCredentials credentials =
                    Read(Path.Combine(folder, "enviroment.status"), "/licence_root/user", "/licence_root/pass")
                    ?? Read(Path.Combine(folder, "login.data.xml"), "/licence_root/login-data/@login", "/licence_root/login-data/@pass");
                if (credentials != null) return credentials;
            }
            return null;
        }

        /// <summary>
        /// The fixed proxy an account entered by hand, from <c>proxy.data.xml</c>, or <c>null</c> if no folder enables one.
        /// </summary>
        public StoredProxy ReadProxy()
        {
            foreach (string folder in this.Folders)
            {
                XmlDocument document = Load(Path.Combine(folder, "proxy.data.xml"));
                if (document?.SelectSingleNode("//proxy-data") is not XmlElement data) continue;

                // Both "true" in any case and "1" count as enabling the proxy.
                bool use = string.Equals(data.GetAttribute("useproxy"), "true", StringComparison.OrdinalIgnoreCase) || data.GetAttribute("useproxy") == "1";
                string host = data.GetAttribute("server").Trim();
                if (use && host.Length > 0 && int.TryParse(data.GetAttribute("port"), out int port) && port > 0 && port < 65536)
                    return new StoredProxy { Host = host, Port = port };
            }
            // A file that does not enable a proxy is not an answer: the other folder is tried before concluding there is none.
            return null;
        }

        /// <summary>
        /// On an explicit "forget me" only.
        /// </summary>
        public int DeleteLoginFiles()
        {
            return DeleteAll("enviroment.status", "login.data.xml");
        }

        /// <summary>Both places the products may have written <c>proxy.data.xml</c>, for the same explicit "forget me".</summary>
        public int DeleteProxyFile()
        {
            return DeleteAll("proxy.data.xml");
        }

        private int DeleteAll(params string[] names)
        {
            int deleted = 0;
            foreach (string file in this.Folders.SelectMany(folder => names.Select(name => Path.Combine(folder, name))))
            {
                try
                {
                    if (File.Exists(file)) { File.Delete(file); deleted++; }
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
            }
            return deleted;
        }

        private static LegacyCredentials Read(string file, string emailXPath, string passwordXPath)
        {
            XmlDocument document = Load(file);
            string email = document?.SelectSingleNode(emailXPath)?.InnerText?.Trim();
            string password = document?.SelectSingleNode(passwordXPath)?.InnerText;
            // An email must contain '@'; the password is not trimmed, so its surrounding spaces
            // are kept.
            return string.IsNullOrEmpty(email) || !email.Contains('@') || string.IsNullOrEmpty(password)
                ? null
                : new LegacyCredentials(email, password);
        }

        /// <summary>Hardened: no DTDs, no resolver.</summary>
        private static XmlDocument Load(string file)
        {
            if (!File.Exists(file)) return null;
            try
            {
                // The XmlDocument resolver is cleared too, so nothing external is fetched even
                // outside the reader.
                XmlDocument document = new XmlDocument { XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(File.OpenRead(file), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = true }))
                    document.Load(reader);
                return document;
            }
            catch (Exception error) when (error is XmlException || error is IOException || error is UnauthorizedAccessException) { return null; }
        }
    }
}
