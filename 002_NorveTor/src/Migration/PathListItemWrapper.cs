/*
 * Wraps an engine path-list item: a type, default and exclusion flags, a list of filter names and
 * a list of path wrappers. Converting to and from IPathListItem carries the filter names as one
 * comma-separated string and the paths as an engine collection converted item by item through
 * PathItemWrapper.Converter. Equality compares only the path lists and ignores their order, and
 * GetHashCode sums the path hashes to agree with it. Static helpers flatten several wrappers into
 * path strings or pick a first path from an engine collection or a wrapper list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NBEngineLib;

namespace NorveTor.Migration
{
    public class PathListItemWrapper
    {
        public bool IsDefault { get; set; }
        /// <summary>
        /// PATHLIST_TYPE
        /// </summary>
        public PATHLIST_TYPE MyFiletype { get; set; }
        public bool IsExcluded { get; set; }
        public List<string> FilterNames { get; set; }
        public List<PathItemWrapper> Paths { get; set; }

        /// <summary>
        /// Leaves Paths and FilterNames null, which is why the helpers below check Paths for null
        /// before use.
        /// </summary>
        public PathListItemWrapper()
        {
        }

        public PathListItemWrapper(string path)
        {
            MyFiletype = PATHLIST_TYPE.Custom;
            Paths = new List<PathItemWrapper>();
            Paths.Add(new PathItemWrapper(path));
        }

        public string FirstPath()
        {
            if (Paths == null || Paths.Count <= 0)
                return null;

            // Returns the first entry's Path, which can itself be null.
            return Paths[0].Path;
        }

        public override bool Equals(object obj)
        {
            PathListItemWrapper wrapper = obj as PathListItemWrapper;
            // Only Paths take part, and IsDefault, MyFiletype, IsExcluded and FilterNames are
            // ignored. The counts must match, then each path of this list is looked up in the
            // other with PathItemWrapper.Equals, so [A, B] equals [B, A].
            if (Paths == null || wrapper == null || wrapper.Paths == null || Paths.Count != wrapper.Paths.Count)
            {
                return false;
            }
            foreach (var tmpPath in Paths)
            {
                // An item here with an empty Path never matches, so the result is false whenever
                // this list contains one.
                if (!wrapper.Paths.Exists(o => tmpPath.Equals(o)))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            if (Paths == null)
            {
                return 0;
            }
            int hash = 0;
            foreach (var tmpPath in Paths)
            {
                // Summing makes the hash independent of order, as Equals is; in the default
                // unchecked context the sum wraps on overflow instead of throwing.
                hash += tmpPath.GetHashCode();
            }            
            return hash;
        }

        public static PathListItemWrapper Converter(IPathListItem iItem)
        {
            if (iItem != null)
            {
                PathListItemWrapper itemWrapper = new PathListItemWrapper();
                itemWrapper.MyFiletype = (PATHLIST_TYPE)iItem.GetProperty(NB_PATHLIST_ITEM_PROPERTY.NB_PATHLIST_ITEM_PROPERTY_TYPE);
                itemWrapper.IsExcluded = (bool)iItem.GetProperty(NB_PATHLIST_ITEM_PROPERTY.NB_PATHLIST_ITEM_PROPERTY_IS_EXCLUDED); 
                itemWrapper.IsDefault = (bool)iItem.GetProperty(NB_PATHLIST_ITEM_PROPERTY.NB_PATHLIST_ITEM_PROPERTY_IS_DEFAULT);
                // A value such as "Documents,Videos" becomes ["Documents", "Videos"]; a null or
                // empty value leaves FilterNames null.
                string szFilterNames = (string)iItem.GetProperty(NB_PATHLIST_ITEM_PROPERTY.NB_PATHLIST_ITEM_PROPERTY_FILTER_NAME);
                if (!string.IsNullOrEmpty(szFilterNames))
                {
                    string[] filterNames = szFilterNames.Split(new char[] {','});
                    itemWrapper.FilterNames = new List<string>(filterNames);
                }
                INBCollection iCollection =iItem.GetCollection(NB_PATHLIST_ITEM_COLLECTION.NB_PATHLIST_ITEM_COLLECTION_PATHS) as INBCollection;
                if (iCollection != null)
                {
                    itemWrapper.Paths = new List<PathItemWrapper>();
                    NBCollectionWrapper.ConvertAll<IPathItem, PathItemWrapper>(iCollection, itemWrapper.Paths, PathItemWrapper.Converter);
                    // The collection is released once its items are copied into wrappers; when
                    // there is no collection, Paths stays null rather than empty.
                    NBEngineLib.ComObject.Release(iCollection);
                }
                else
                {
                    itemWrapper.Paths = null;
                }
                return itemWrapper;
            }
            return null;
        }

        public static IPathListItem Converter(PathListItemWrapper itemWrapper)
        {
            if(itemWrapper != null)
            {
                IPathListItem iItem = new PathListItem();
                iItem.SetProperty(NB_PATHLIST_ITEM_PROPERTY.NB_PATHLIST_ITEM_PROPERTY_TYPE, itemWrapper.MyFiletype);
                iItem.SetProperty(NB_PATHLIST_ITEM_PROPERTY.NB_PATHLIST_ITEM_PROPERTY_IS_DEFAULT, itemWrapper.IsDefault);
                iItem.SetProperty(NB_PATHLIST_ITEM_PROPERTY.NB_PATHLIST_ITEM_PROPERTY_IS_EXCLUDED, itemWrapper.IsExcluded);
                if(itemWrapper.FilterNames != null)
                {
                    // Joins the names with commas and trims the trailing one, so ["Documents",
                    // "Videos"] gives "Documents,Videos", which the reverse converter splits back.
                    // When FilterNames is null the property is not set at all.
                    string strFilterNames = "";
                    var arrFilterNames =itemWrapper.FilterNames;
                    foreach(var szFilter in arrFilterNames)
                    {
                        strFilterNames += szFilter;
                        strFilterNames += ",";
                    }
                    strFilterNames = strFilterNames.TrimEnd(new char[] { ',' });
                    iItem.SetProperty(NB_PATHLIST_ITEM_PROPERTY.NB_PATHLIST_ITEM_PROPERTY_FILTER_NAME, strFilterNames);
                }
                INBCollection iCollection = NBCollectionWrapper.ConvertAll<PathItemWrapper, IPathItem>(itemWrapper.Paths, PathItemWrapper.Converter);
                iItem.SetCollection(NB_PATHLIST_ITEM_COLLECTION.NB_PATHLIST_ITEM_COLLECTION_PATHS, iCollection);
                // The local reference to the collection is released after SetCollection has handed
                // it to the item.
                NBEngineLib.ComObject.Release(iCollection);
                return iItem;
            }
            return null;
        }

        public static List<string> Converter(IEnumerable<PathListItemWrapper> enumerableSource)
        {
            // A null source yields null instead of an empty list. Wrappers with null Paths are
            // skipped, and paths are appended in source order, null Path values included.
            List<string> list = null;

            if (enumerableSource != null)
            {
                list = new List<string>();
                foreach (PathListItemWrapper wrapper in enumerableSource)
                {
                    if (wrapper.Paths != null)
                    {
                        foreach (PathItemWrapper pathWrapper in wrapper.Paths)
                        {
                            list.Add(pathWrapper.Path);
                        }
                    }
                }
            }

            return list;
        }

        public static string FirstPath(INBCollection sourceNBCollection)
        {
            if (sourceNBCollection == null || sourceNBCollection.GetCount() == 0)
            {
                return null;
            }

            string str = null;
            // Returns the first path of the first item whose path collection converts to a
            // non-null, non-empty list.
            for (ulong i = 0; i < sourceNBCollection.GetCount(); ++i)
            {
                // An entry that is not an IPathListItem converts to null and is skipped. Each
                // candidate is fully converted, filter names included, before its paths are
                // checked.
                PathListItemWrapper itemWrapper = PathListItemWrapper.Converter(sourceNBCollection.At(i) as IPathListItem);
                if (itemWrapper != null && itemWrapper.Paths != null && itemWrapper.Paths.Count > 0)
                {                  
                    str = itemWrapper.Paths[0].Path;
                    break;
                }
            }
            return str;
        }

        public static PathItemWrapper FirstPathItem(IList<PathListItemWrapper> list)
        {
            // Unlike the collection overload, only the first list entry is examined, so the result
            // is null when that entry has no paths even if later entries have some.
            if (list == null || list.Count <= 0)
            {
                return null;
            }

            PathListItemWrapper item= list[0];
            if (item == null || item.Paths == null || item.Paths.Count <= 0)
            {
                return null;
            }

            return item.Paths[0];
        }

        /// <summary>
        /// None of these values contains a comma, so each survives the comma join and split used
        /// for FilterNames.
        /// </summary>
        public static class FilterName
        {
            public const string Documents = "Documents";
            public const string Audios = "Audios";
            public const string Videos = "Videos";
            public const string Pictures = "Pictures";
        }

    }
}
