/*
 * Wraps an engine path item as a plain object holding a name, device id, path, volume serial
 * number, symbolic link and medium type, and copies these six properties to and from the library's
 * IPathItem in both directions. The string overload of Converter builds a wrapper that holds only
 * a path and passes it to the wrapper-to-IPathItem overload. Equality and hashing depend on Path
 * alone, so wrappers are matched in lists by path whatever their other fields hold.
 */
using System;
using NBEngineLib;

namespace NorveTor.Migration
{
    public class PathItemWrapper
    {
        public string DisplayName
        {
            get
            {
                // Falls back to the device id when there is no name, then appends the path's root:
                // Name "Backup" with Path @"D:\Data" gives root @"D:\", trimmed to "D:", so the
                // result is "Backup (D:)".
                string displayName = Name;
                if (string.IsNullOrEmpty(displayName))
                {
                    displayName = DeviceUId;
                }
                if(!string.IsNullOrEmpty(Path))
                {
                    string root = Alphaleonis.Win32.Filesystem.Path.GetPathRoot(Path);
                    root = root.TrimEnd('\\');
                    root = root.TrimEnd('/');
                    displayName += " (";
                    displayName += root;
                    displayName += ")";
                }
                return displayName;
            }
        }
        public string Name { get; set; }
        public string DeviceUId { get; set; }
        public string Path { get; set; }
        public long VolumeSN { get; set; }
        public string SymbolicLink { get; set; }
        public Medium_Type MediumType { get; set; }

        public PathItemWrapper()
        {
            MediumType = Medium_Type.eNone;
        }

        /// <summary>
        /// Leaves MediumType at the enum's default value instead of assigning eNone as the
        /// parameterless constructor does.
        /// </summary>
        public PathItemWrapper(string path)
        {
            Path = path;
        }

        public static PathItemWrapper Converter(NBEngineLib.IPathItem iPathItem)
        {
            if (iPathItem != null)
            {
                PathItemWrapper itemWrapper = new PathItemWrapper();
                itemWrapper.Name = (string)iPathItem.GetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_NAME);
                itemWrapper.DeviceUId = (string)iPathItem.GetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_DEVICE_UID);
                itemWrapper.Path = (string)iPathItem.GetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_PATH);
                itemWrapper.VolumeSN = (long)iPathItem.GetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_VOLUME_SERIAL_NUMBER);
                itemWrapper.SymbolicLink = (string)iPathItem.GetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_SYMBOLIC_LINK);
                itemWrapper.MediumType = (Medium_Type)iPathItem.GetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_MEDIUM_TYPE);
                return itemWrapper;
            }
            return null;
        }

        public static IPathItem Converter(PathItemWrapper itemWrapper)
        {
            if (itemWrapper != null)
            {
                PathItem iItem = new PathItem();
                iItem.SetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_NAME, itemWrapper.Name);
                iItem.SetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_DEVICE_UID, itemWrapper.DeviceUId);
                iItem.SetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_PATH, itemWrapper.Path);
                iItem.SetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_VOLUME_SERIAL_NUMBER, itemWrapper.VolumeSN);
                iItem.SetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_SYMBOLIC_LINK, itemWrapper.SymbolicLink);
                // MediumType is written as an int, and the reverse converter casts the stored
                // value back to Medium_Type.
                iItem.SetProperty(NB_PATH_ITEM_PROPERTY.NB_PATH_ITEM_PROPERTY_MEDIUM_TYPE, (int)itemWrapper.MediumType);
                return iItem;
            }
            return null;
        }

        public static IPathItem Converter(string path)
        {
            // Only Path is set on the new wrapper, so the resulting item carries null strings, a
            // zero serial number and the default medium type.
            return Converter(new PathItemWrapper(path));
        }

        public override bool Equals(object obj)
        {
            PathItemWrapper wrapper = obj as PathItemWrapper;
            // A wrapper with a null or empty Path equals nothing, not even itself; otherwise the
            // comparison is ordinal and case-sensitive, so @"C:\A" and @"c:\a" differ.
            if (string.IsNullOrEmpty(Path) || wrapper == null || string.IsNullOrEmpty(wrapper.Path))
            {
                return false;
            }

            return Path==wrapper.Path;
        }

        public override int GetHashCode()
        {
            // Matches Equals: equal paths give equal hashes, and every pathless wrapper hashes to
            // 0.
            if (string.IsNullOrEmpty(Path))
            {
                return 0;
            }

            return Path.GetHashCode();
        }        
    }
}
