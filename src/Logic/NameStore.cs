/*
 * Keeps one shared list of name and id pairs, stored as XML in NameId.dict under
 * Common.StoragePath. The first read of Instance deserializes that file. If the file can't be
 * opened or parsed, it starts from an empty store instead. Every Add rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Pelnenia.Moneterka.Properties;

namespace Pelnenia.Moneterka.Logic
{
    public class NameStore
    {
        static NameStore instance;
        public static NameStore Instance
        {
            get
            {
                // Loads once; later reads return the same object and do not see later changes to
                // the file.
                if (instance == null)
                    instance = Load();
                return instance;
            }
        }
        public List<NameIdPair> Dictionary = new List<NameIdPair>();

        public void Add(string Name, string Id)
        {
            // Ids act as keys: an existing id has its name replaced, so Add never creates a
            // duplicate id.
            if (Dictionary.Any(d => d.Id == Id))
                Dictionary.First(d => d.Id == Id).Name = Name;
            else
                Dictionary.Add(new NameIdPair {Name = Name, Id = Id});

            Save();
        }

        public string Get(string Id)
        {
            // An unknown id gives an empty string, not null.
            if (Dictionary.Any(d => d.Id == Id))
                return Dictionary.First(d => d.Id == Id).Name;
            else return "";
        }

        static NameStore Load()
        {
            var ret = new NameStore();
            // XmlSerializer writes the public Dictionary list, which is all the file holds.
            var s = new XmlSerializer(typeof (NameStore));
            try
            {
                using (var fs = File.Open(Path.Combine(Common.StoragePath, "NameId.dict"), FileMode.Open))
                {
                    // Any failure, including a missing file, leaves ret as the fresh empty store.
                    ret = (NameStore) s.Deserialize(fs);
                }

            }
            catch
            {
                
            }
            return ret;
        }

        void Save()
        {
            var s = new XmlSerializer(typeof (NameStore));
            try
            {
                // FileMode.Create truncates the file. Write errors are swallowed, so the in-memory
                // change still stands.
                using (var fs = File.Open(Path.Combine(Common.StoragePath, "NameId.dict"), FileMode.Create))
                {
                    s.Serialize(fs, this);
                }

            }
            catch
            {
                
            }
        }

        public class NameIdPair
        {
            public string Name { get; set; }
            public string Id { get; set; }
        }
    }
}
