// Working replacement of the M-Files client and vault server interop (Interop.MFilesAPI), written
// for IxreDex: objects, their versions, properties and files. Objects are created, checked out
// and in, and changed in the vault store; the metadata card answers as a user who accepts what is
// prefilled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MFilesAPI
{
    public class ObjectFile
    {
        public FileVer FileVer { get; internal set; }

        internal string Extension { get; set; }
    }

    public class ObjectFiles : OneBasedCollection<ObjectFile>
    {
    }

    public class ObjectVersion
    {
        public ObjVer ObjVer { get; internal set; }

        public ObjID OriginalObjID { get; internal set; }

        public string Title { get; internal set; }

        public int Class { get; internal set; }

        public string ObjectGUID { get; internal set; }

        public bool Deleted { get; internal set; }

        public bool ObjectCheckedOut { get; internal set; }

        public DateTime LastModifiedUtc { get; internal set; }

        internal bool SingleFile { get; set; }

        public ObjectFiles Files { get; internal set; } = new ObjectFiles();

        public int FilesCount => Files.Count;

        /// <summary>"Title.ext" for a single-file object, else the title.</summary>
        public string GetNameForFileSystem()
        {
            return SingleFile && Files.Count == 1 && !string.IsNullOrEmpty(Files[1].Extension)
                ? $"{Title}.{Files[1].Extension}"
                : Title;
        }
    }

    public class ObjectVersions : OneBasedCollection<ObjectVersion>
    {
        public ObjVers GetAsObjVers()
        {
            var objVers = new ObjVers();
            objVers.Items.AddRange(Items.Select(x => x.ObjVer));
            return objVers;
        }
    }

    public class ObjectVersionAndProperties
    {
        public ObjVer ObjVer { get; internal set; }

        public ObjectVersion VersionData { get; internal set; }

        public PropertyValues Properties { get; internal set; }
    }

    public class SourceObjectFile
    {
        public string Title { get; set; }

        public string Extension { get; set; }

        public string SourceFilePath { get; set; }
    }

    public class SourceObjectFiles : OneBasedCollection<SourceObjectFile>
    {
        public void AddFile(string title, string extension, string sourcePath)
        {
            Items.Add(new SourceObjectFile { Title = title, Extension = extension, SourceFilePath = sourcePath });
        }

        public void Add(int index, SourceObjectFile file)
        {
            Insert(index, file ?? throw new ArgumentNullException(nameof(file)));
        }
    }

    /// <summary>
    /// What the metadata card is opened with. The stand-in card (a user accepting what is
    /// prefilled) needs none of it, so nothing is kept.
    /// </summary>
    public class ObjectCreationInfo
    {
        public bool OkToAllButtonVisible { get; set; }

        public bool SkipThisButtonVisible { get; set; }

        public void SetTitle(TypedValue title, bool readOnly)
        {
        }

        public void SetObjectType(int objectType, bool readOnly)
        {
        }

        public void SetSourceFiles(SourceObjectFiles sourceFiles)
        {
        }
    }

    public class ObjectWindowResult
    {
        public MFObjectWindowResultCode Result { get; internal set; }

        public PropertyValues Properties { get; internal set; }
    }

    public class ObjectOperations
    {
        private readonly Vault vault;

        internal ObjectOperations(Vault vault)
        {
            this.vault = vault;
        }

        public ObjectVersionAndProperties CreateNewObjectEx(int objectType, PropertyValues propertyValues, SourceObjectFiles sourceFiles,
            bool singleFile, bool checkIn, AccessControlList accessControlList)
        {
            // The files are read first: the sources are temporary and may vanish later.
            List<FileData> files = (sourceFiles?.Items ?? new List<SourceObjectFile>()).Select((source, index) => new FileData
            {
                Id = index + 1,
                Title = source.Title,
                Extension = (source.Extension ?? string.Empty).TrimStart('.'),
                Content = Convert.ToBase64String(File.ReadAllBytes(source.SourceFilePath))
            }).ToList();

            // accessControlList is never read, so the new object gets nothing from it, whereas
            // M-Files applies the given access control list to the object it creates.
            return vault.Write(data =>
            {
                ObjTypeData type = data.ObjectType(objectType);
                if (files.Count > 0 && !type.CanHaveFiles)
                {
                    throw Store.Error($"Objects of type {type.NameSingular} cannot have files.");
                }

                if (singleFile && files.Count != 1)
                {
                    throw Store.Error("A single-file object needs exactly one file.");
                }

                var created = new ObjectData
                {
                    Type = objectType,
                    Id = data.Objects.Where(x => x.Type == objectType).Select(x => x.Id).DefaultIfEmpty(0).Max() + 1,
                    Guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}",
                    SingleFile = singleFile,
                    Files = files,
                    CheckedOut = !checkIn
                };
                foreach (PropertyValue value in propertyValues?.Items ?? new List<PropertyValue>())
                {
                    created.SetProperty(data.Ingest(value));
                }

                PrepareForSave(data, created, true);
                data.Objects.Add(created);
                return data.SnapshotWithProperties(created);
            });
        }

        public ObjectVersion CheckOut(ObjID objID)
        {
            return vault.Write(data =>
            {
                ObjectData item = data.Object(objID);
                if (item.Deleted)
                {
                    throw Store.Error($"Object {item.Type}-{item.Id} is deleted.");
                }

                if (item.CheckedOut)
                {
                    throw Store.Error($"Object {item.Type}-{item.Id} is already checked out.");
                }

                item.BeforeCheckOut = item.Copy();
                item.CheckedOut = true;
                item.Version++;
                return data.Snapshot(item);
            });
        }

        /// <summary>Checks in; the bytes of a file's local working copy become its content.</summary>
        public ObjectVersion CheckIn(ObjVer objVer)
        {
            return vault.Write(data =>
            {
                ObjectData item = CheckedOut(data, objVer);
                foreach (FileData file in item.Files.Where(x => x.WorkingPath != null))
                {
                    if (File.Exists(file.WorkingPath))
                    {
                        string content = Convert.ToBase64String(File.ReadAllBytes(file.WorkingPath));
                        if (content != file.Content)
                        {
                            file.Content = content;
                            file.Version++;
                        }
                    }
                }

                DropWorkingCopies(item);
                data.Stamp(item, false);
                item.CheckedOut = false;
                item.BeforeCheckOut = null;
                return data.Snapshot(item);
            });
        }

        public ObjectVersion UndoCheckout(ObjVer objVer)
        {
            return vault.Write(data =>
            {
                ObjectData item = CheckedOut(data, objVer);
                DropWorkingCopies(item);
                int index = data.Objects.IndexOf(item);
                if (item.BeforeCheckOut == null)
                {
                    // A new object that was never checked in goes away.
                    data.Objects.RemoveAt(index);
                    return data.Snapshot(item);
                }

                data.Objects[index] = item.BeforeCheckOut;
                return data.Snapshot(item.BeforeCheckOut);
            });
        }

        public ObjID GetObjIDByGUID(string objectGuid)
        {
            string key = Store.NormalizeGuid(objectGuid);
            return vault.Read(data =>
            {
                ObjectData item = data.Objects.FirstOrDefault(x => Store.NormalizeGuid(x.Guid) == key)
                    ?? throw Store.Error($"No object has the GUID {objectGuid}.");
                return new ObjID { ID = item.Id, Type = item.Type };
            });
        }

        public ObjectVersionAndProperties GetLatestObjectVersionAndProperties(ObjID objID, bool allowCheckedOut, bool updateFromServer = false)
        {
            // allowCheckedOut and updateFromServer are ignored. A checked-out object comes back
            // with its checked-out data even when allowCheckedOut is false, where M-Files would
            // return the latest checked-in version.
            return vault.Read(data => data.SnapshotWithProperties(data.Object(objID)));
        }

        public ObjectVersionAndProperties GetObjectVersionAndProperties(ObjVer objVer, bool updateFromServer = false)
        {
            return vault.Read(data => data.SnapshotWithProperties(data.Object(objVer)));
        }

        public ObjectVersion GetObjectInfo(ObjVer objVer, bool latestVersion = true, bool updateFromServer = false)
        {
            return vault.Read(data => data.Snapshot(data.Object(objVer)));
        }

        /// <summary>The metadata card: the user accepts what is prefilled; nothing is created here.</summary>
        public ObjectWindowResult ShowPrefilledNewObjectWindow(IntPtr parentWindow, MFObjectWindowMode mode, ObjectCreationInfo creationInfo,
            PropertyValues prefilledPropertyValues, AccessControlList accessControlList)
        {
            return new ObjectWindowResult
            {
                Result = MFObjectWindowResultCode.MFObjectWindowResultCodeDefault,
                Properties = prefilledPropertyValues?.Clone() ?? new PropertyValues()
            };
        }

        internal static ObjectData CheckedOut(VaultData data, ObjVer objVer)
        {
            ObjectData item = data.Object(objVer);
            if (!item.CheckedOut)
            {
                throw Store.Error($"Object {item.Type}-{item.Id} is not checked out.");
            }

            return item;
        }

        /// <summary>
        /// What the server checks and sets before an object version is saved: a class of the
        /// object's type, the class's required properties, the single-file flag and the stamps.
        /// </summary>
        internal static void PrepareForSave(VaultData data, ObjectData item, bool created)
        {
            if (item.Class < 0)
            {
                throw Store.Error($"Object {item.Type}-{item.Id} has no class.");
            }

            ClassData objectClass = data.Class(item.Class);
            if (objectClass.ObjectType != item.Type)
            {
                throw Store.Error($"Class {objectClass.Name} is not a class of object type {item.Type}.");
            }

            AssociatedPropertyData missing = objectClass.Properties.FirstOrDefault(x => x.Required && (item.Property(x.PropertyDef)?.Value.IsNull ?? true));
            if (missing != null)
            {
                throw Store.Error($"The required property {data.PropertyDef(missing.PropertyDef).Name} has no value.");
            }

            if (data.ObjectType(item.Type).CanHaveFiles && data.PropertyDefs.Any(x => x.Id == 22))
            {
                var singleFile = new PropertyValue { PropertyDef = 22 };
                singleFile.Value.SetValue(MFDataType.MFDatatypeBoolean, item.SingleFile);
                item.SetProperty(data.Ingest(singleFile));
            }

            data.Stamp(item, created);
        }

        private static void DropWorkingCopies(ObjectData item)
        {
            foreach (FileData file in item.Files.Where(x => x.WorkingPath != null))
            {
                try
                {
                    File.Delete(file.WorkingPath);
                }
                catch (IOException)
                {
                    // A copy still open elsewhere stays behind in the temp folder.
                }

                file.WorkingPath = null;
            }
        }
    }

    public class ObjectPropertyOperations
    {
        private readonly Vault vault;

        internal ObjectPropertyOperations(Vault vault)
        {
            this.vault = vault;
        }

        public PropertyValuesForDisplay GetPropertiesForDisplay(ObjVer objVer)
        {
            return vault.Read(data =>
            {
                var result = new PropertyValuesForDisplay();
                result.Items.AddRange(data.Object(objVer).Properties.Select(x => new PropertyValueForDisplay
                {
                    PropertyDef = x.PropertyDef,
                    PropertyDefName = data.PropertyDef(x.PropertyDef).Name,
                    PropertyValue = data.Render(x).Value
                }));
                return result;
            });
        }

        /// <summary>The property values of each object, in the order of the input.</summary>
        public PropertyValuesOfMultipleObjects GetPropertiesOfMultipleObjects(ObjVers objVers)
        {
            return vault.Read(data =>
            {
                var result = new PropertyValuesOfMultipleObjects();
                result.Items.AddRange(objVers.Items.Select(x => data.RenderAll(data.Object(x))));
                return result;
            });
        }

        public PropertyValue GetProperty(ObjVer objVer, int propertyDef)
        {
            return vault.Read(data => data.Render(data.Object(objVer).Property(propertyDef)
                ?? throw Store.Error($"Object {objVer.Type}-{objVer.ID} has no property {propertyDef}.")));
        }

        /// <summary>Adds or replaces one property of a checked-out object.</summary>
        public ObjectVersionAndProperties SetProperty(ObjVer objVer, PropertyValue propertyValue)
        {
            if (propertyValue == null)
            {
                throw new ArgumentNullException(nameof(propertyValue));
            }

            return vault.Write(data =>
            {
                ObjectData item = ObjectOperations.CheckedOut(data, objVer);
                item.SetProperty(data.Ingest(propertyValue));
                return data.SnapshotWithProperties(item);
            });
        }

        /// <summary>
        /// Replaces the whole property set (the server's own stamps stay); a checked-in object gets
        /// a new version when that is allowed.
        /// </summary>
        public ObjectVersionAndProperties SetAllPropertiesEx(ObjVer objVer, bool allowModifyingCheckedInObject, bool newVersion, PropertyValues propertyValues)
        {
            return vault.Write(data =>
            {
                ObjectData item = data.Object(objVer);
                if (!item.CheckedOut && !allowModifyingCheckedInObject)
                {
                    throw Store.Error($"Object {item.Type}-{item.Id} is not checked out.");
                }

                var kept = new HashSet<int> { 20, 21, 22, 23, 25 };
                List<PropertyValue> values = item.Properties.Where(x => kept.Contains(x.PropertyDef)).ToList();
                item.Properties = values;
                foreach (PropertyValue value in propertyValues?.Items ?? new List<PropertyValue>())
                {
                    if (!kept.Contains(value.PropertyDef))
                    {
                        item.SetProperty(data.Ingest(value));
                    }
                }

                ObjectOperations.PrepareForSave(data, item, false);
                if (!item.CheckedOut)
                {
                    item.Version++;
                }

                return data.SnapshotWithProperties(item);
            });
        }
    }

    public class ObjectFileOperations
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["pdf"] = "application/pdf",
            ["png"] = "image/png",
            ["jpg"] = "image/jpeg",
            ["jpeg"] = "image/jpeg",
            ["gif"] = "image/gif",
            ["bmp"] = "image/bmp",
            ["tif"] = "image/tiff",
            ["tiff"] = "image/tiff",
            ["txt"] = "text/plain",
            ["htm"] = "text/html",
            ["html"] = "text/html",
            ["eml"] = "message/rfc822",
            ["msg"] = "application/vnd.ms-outlook"
        };

        private readonly Vault vault;

        internal ObjectFileOperations(Vault vault)
        {
            this.vault = vault;
        }

        public string DownloadFileAsDataURIEx(ObjVer objVer, FileVer fileVer)
        {
            FileData file = vault.Read(data => File(data, objVer, fileVer));
            string mime = MimeTypes.TryGetValue(file.Extension ?? string.Empty, out string known) ? known : "application/octet-stream";
            return $"data:{mime};base64,{file.Content}";
        }

        /// <summary>
        /// A local copy of the file in a temp folder. For a checked-out object it is the working
        /// copy: what is written there becomes the file's content when the object is checked in.
        /// </summary>
        public string GetPathInDefaultViewEx3(ObjVer objVer, FileVer fileVer, MFLatestSpecificBehavior latestSpecificBehavior, bool updateFromServer, bool allowMissingFile)
        {
            // latestSpecificBehavior, updateFromServer and allowMissingFile are ignored. The path
            // is a plain file in the temp folder, not a path on the M-Files vault drive as M-Files
            // returns.
            return vault.Write(data =>
            {
                ObjectData item = data.Object(objVer);
                FileData file = File(data, objVer, fileVer);
                if (item.CheckedOut && file.WorkingPath != null && System.IO.File.Exists(file.WorkingPath))
                {
                    return file.WorkingPath;
                }

                string name = Search.PathPart($"{file.Title}.{file.Extension}");
                string folder = Path.Combine(Path.GetTempPath(), "IxreDex-MFiles", Store.NormalizeGuid(data.Guid),
                    $"{item.Type}-{item.Id}-{file.Id}-{Guid.NewGuid():N}");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, name);
                System.IO.File.WriteAllBytes(path, file.Bytes);
                if (item.CheckedOut)
                {
                    file.WorkingPath = path;
                }

                return path;
            });
        }

        private static FileData File(VaultData data, ObjVer objVer, FileVer fileVer)
        {
            ObjectData item = data.Object(objVer);
            return item.Files.FirstOrDefault(x => x.Id == (fileVer ?? throw new ArgumentNullException(nameof(fileVer))).ID)
                ?? throw Store.Error($"Object {item.Type}-{item.Id} has no file {fileVer.ID}.");
        }
    }
}
