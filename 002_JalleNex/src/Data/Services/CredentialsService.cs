using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalleNex.Data.ApiData;
using Newtonsoft.Json;

namespace JalleNex.Data.Services
{
    /// <summary>
    /// Named backups of the sending settings, one JSON file each, in the JalleNex folder of the
    /// user's local application data.
    /// </summary>
    public class CredentialsService
    {
        private static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalleNex");

        /// <summary>Writes a new backup under a new file name, so equal names do not overwrite each other.</summary>
        public void SaveData(CredentialsData credentials, string name)
        {
            Directory.CreateDirectory(Folder);
            var item = new CredentialsDataItem { Name = name, CredentialsData = credentials };
            File.WriteAllText(Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".json"),
                JsonConvert.SerializeObject(item, Formatting.Indented));
        }

        /// <summary>Every backup, ordered by name; none when the folder does not exist yet.</summary>
        public List<CredentialsDataItem> LoadData()
        {
            if (!Directory.Exists(Folder))
            {
                return new List<CredentialsDataItem>();
            }

            return Directory.GetFiles(Folder, "*.json")
                .Select(path =>
                {
                    var item = JsonConvert.DeserializeObject<CredentialsDataItem>(File.ReadAllText(path));
                    item.FileName = Path.GetFileName(path);
                    return item;
                })
                .OrderBy(x => x.Name)
                .ToList();
        }

        /// <summary>False when there is no such backup.</summary>
        public bool DeleteData(string fileName)
        {
            string path = Path.Combine(Folder, fileName);
            if (!File.Exists(path))
            {
                return false;
            }

            File.Delete(path);
            return true;
        }
    }
}
