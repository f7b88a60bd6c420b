/*
 * Persists a single license blob, which can be saved, loaded back or cleared.
 */
namespace Bribevo.Core.Licensing
{
    public interface ILicenseStore
    {
        void Save(StoredLicenseBlobDto blob);

        StoredLicenseBlobDto Load();

        void Clear();
    }
}
