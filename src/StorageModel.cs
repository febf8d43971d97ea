/*
 * Saves a CacheModel as JSON in CMStorage/CMStorage.json under the app's local storage through
 * PCLStorage, loads it back, and deletes the folder to clear it. The last object saved or loaded
 * is kept in mCache. Every operation swallows its exceptions.
 */
using System;
using System.Threading.Tasks;
using PCLStorage;
using Newtonsoft.Json;

namespace GPSTracking
{
    public class StorageModel
    {
        #region *** Cache Save/Load ***
        #region Save Device Cache  ***

        //Subscriber Cache Save task
        CacheModel mCache;
        /// <summary>
        /// OpenIfExists reuses an existing file and WriteAllTextAsync replaces its contents. A
        /// failure is ignored, so callers cannot tell whether the save happened.
        /// </summary>
        public async Task SaveToStorage(CacheModel Cache)
        {
            string lStorage;
            try
            {
                mCache = Cache;
                lStorage = JsonConvert.SerializeObject(mCache);
                IFolder lRootFolder = FileSystem.Current.LocalStorage;
                IFolder lFolder = await lRootFolder.CreateFolderAsync("CMStorage", CreationCollisionOption.OpenIfExists);
                IFile lFile = await lFolder.CreateFileAsync("CMStorage.json", CreationCollisionOption.OpenIfExists);
                await lFile.WriteAllTextAsync(lStorage);
            }
            catch (Exception) { }
        }

        #endregion *** Save Device Cache ***

        #region Load Device Cache ***

        //Subscriber Cache Load task
        public async Task<CacheModel> LoadFromStorage()
        {
            try
            {
                IFolder lRootFolder = FileSystem.Current.LocalStorage;
                IFolder lFolder = await lRootFolder.CreateFolderAsync("CMStorage", CreationCollisionOption.OpenIfExists);
                IFile lFile = await lFolder.CreateFileAsync("CMStorage.json", CreationCollisionOption.OpenIfExists);
                // On a first run the file is created empty, and deserializing empty text gives
                // null, which leads to a fresh CacheModel below.
                mCache = JsonConvert.DeserializeObject<CacheModel>(await lFile.ReadAllTextAsync());
            }
            catch (Exception) { }
            // If reading fails, mCache still holds the object from an earlier save or load on this
            // instance, and that object is returned instead of defaults.
            if (mCache == null)
                mCache = new CacheModel();
            return mCache;
        }

        #endregion *** Load Device Cache ***

        #region *** Clear Device Cache ***

        //Subscriber Cache Clear task
        public async Task<bool> ClearStorage()
        {
            bool lResult = false;
            try
            {
                IFolder lRootFolder = FileSystem.Current.LocalStorage;
                // The folder is created if missing only to be deleted, so clearing removes the
                // folder together with the file. True means no exception occurred.
                IFolder lFolder = await lRootFolder.CreateFolderAsync("CMStorage", CreationCollisionOption.OpenIfExists);
                if (lFolder != null)
                    await lFolder.DeleteAsync();
                lResult = true;
                mCache = null;
            }
            catch (Exception) { }
            return lResult;
        }

        #endregion *** Clear Device Cache ***
        #endregion *** Cache Save/Load ***
    }
}
