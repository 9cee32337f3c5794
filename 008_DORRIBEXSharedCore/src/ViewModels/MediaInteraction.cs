/*
 * Carries one media request: the requested annotation type, whether to pick from the album, and
 * callbacks for a chosen file or a cancellation.
 */
using System;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class MediaInteraction
    {
        public AnnotationType RequestedType;
        public Action<(string localFile, AnnotationType type, TimeSpan? Duration)> OnMedia { get; set; }

        public Action OnCancelled { get; set; }

        public bool FromAlbum { get; set; }
    }
}
