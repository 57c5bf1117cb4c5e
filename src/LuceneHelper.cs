using QuaraNo.Cms.Common;
using QuaraNo.Common.IO;

namespace QuaraNo.Cms.Lucene;

/// <summary>
/// Resolves the Lucene storage folder from the CMS private storage path; the base class refuses to
/// hand out indexers until this path is set.
/// </summary>
public class LuceneHelper:LuceneHelperBase
{
    public readonly CmsApplicationInfo CmsApplicationInfo;
        
    public LuceneHelper(CmsApplicationInfo cmsApplicationInfo)
    {
        this.CmsApplicationInfo = cmsApplicationInfo;
    }

    /// <summary>
    /// Path for lucene storage, will get or create it on first call
    /// </summary>
    public override string StoragePath => base.StoragePath ??= GetStoragePath();

    /// <summary>
    /// Gets or creates path for storage
    /// </summary>
    protected virtual string GetStoragePath()
    {
            
        var path = PathHelpers.Normalize(CmsApplicationInfo.PrivateStoragePath, "lucene");
            
        // A missing folder is created here; one that can't be had fails, so every indexer request
        // fails instead of writing an index to an unknown place.
        if (!PathHelpers.DirectoryExists(path))
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to get or create storage path for lucene index", e);
            }
        }
            
        return path;
    }

}
