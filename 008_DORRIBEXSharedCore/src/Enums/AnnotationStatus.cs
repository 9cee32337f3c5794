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
        Deleted
    }
}
