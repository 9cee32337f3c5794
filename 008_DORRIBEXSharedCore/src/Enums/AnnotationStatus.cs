namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// Members have implicit values from zero in declaration order, so inserting one shifts every
	/// later value.
	/// </summary>
	public enum AnnotationStatus
    {
        Locally,
        Downloading,
        Uploading,
        SLM,
        CanAttachSLM,
        UploadedFailed,
        CanAttachLocally,
        SLMLocally,
        IsAttaching,
        IsDeleting,
        Deleted,
        // Added at the end so stored values keep their meaning: no status yet, and waiting for a
        // connection to upload.
        None,
        Queued,
        // Names some callers use for the members above.
        LocallyAvailable = Locally,
        Uploaded = Locally,
        Pending = CanAttachLocally,
        UploadedLink = CanAttachSLM,
        UploadedUnlink = SLM
    }
}
