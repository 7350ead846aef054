// Stand-in for the M-Files Web Service: the in-memory vault, loaded from a data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using PriraTor.Connectors.MFiles.Lib;

namespace MFilesServer
{
    public class VaultData
    {
        public string Name;
        public string GUID;
        public List<UserData> Users = new List<UserData>();
        public List<ObjType> ObjectTypes = new List<ObjType>();
        public List<ClassData> Classes = new List<ClassData>();
        public List<PropertyDef> Properties = new List<PropertyDef>();
        public List<ValueListData> ValueLists = new List<ValueListData>();
        public List<ObjectData> Objects = new List<ObjectData>();

        /// <summary>Reads the data file; each object's files become its version 1.</summary>
        public static VaultData Load(string path)
        {
            var vault = JsonConvert.DeserializeObject<VaultData>(File.ReadAllText(path));
            foreach (var obj in vault.Objects)
            {
                foreach (var file in obj.Files)
                {
                    file.Version = 1;
                    file.Content = Encoding.UTF8.GetBytes(file.Text ?? "");
                    file.ChangeTimeUtc = DateTime.UtcNow.ToString("o");
                }

                obj.Versions.Add(new VersionData { Version = 1, Title = obj.Title, Class = obj.Class, Files = obj.Files });
            }

            return vault;
        }
    }

    public class UserData
    {
        public string Name;
        public string Password;
        public bool Windows;
    }

    public class ClassData : ExtendedObjectClass
    {
        public int ObjectType { get; set; }
    }

    public class ValueListData
    {
        public int ID;
        public string Name;
        public List<ValueListItem> Items = new List<ValueListItem>();
    }

    public class ObjectData
    {
        public int Type;
        public int ID;
        public int Class;
        public string Title;
        /// <summary>The files of version 1, as the data file gives them.</summary>
        public List<FileData> Files = new List<FileData>();
        /// <summary>The user the object is checked out to, or null.</summary>
        public string CheckedOutTo;
        public List<VersionData> Versions = new List<VersionData>();

        public VersionData Latest => Versions.Last();
    }

    public class VersionData
    {
        public int Version;
        public string Title;
        public int Class;
        public List<PropertyValue> Properties = new List<PropertyValue>();
        public List<FileData> Files = new List<FileData>();

        public VersionData Next()
        {
            return new VersionData { Version = Version + 1, Title = Title, Class = Class, Properties = Properties, Files = Files.Select(f => f.Copy()).ToList() };
        }
    }

    public class FileData
    {
        public int ID;
        public string Name;
        public string Extension;
        /// <summary>The object version in which the content last changed.</summary>
        public int Version;
        public string ChangeTimeUtc;
        /// <summary>The content as the data file gives it.</summary>
        public string Text;
        [JsonIgnore]
        public byte[] Content;

        public FileData Copy() => (FileData)MemberwiseClone();
    }
}
