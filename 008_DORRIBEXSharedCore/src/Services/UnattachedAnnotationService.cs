/*
 * Keeps an in-memory list of unattached annotations built from XML metadata files. Each annotation
 * file has a companion metadata file named after its base name plus a fixed suffix. The metadata
 * holds the file name, location, type and times. Load rebuilds the whole list from an "UnAttached"
 * folder tree, and AddAnnotation appends single entries; both raise CollectionChanged.
 * AnnotationNewId gives an annotation a new GUID identity on disk. It writes new metadata under
 * that GUID, renames the annotation file and deletes the old metadata file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using Annotation = DORRIBEX.Shared.Core.Models.Annotation;

namespace DORRIBEX.Shared.Core.Services;

public class UnattachedAnnotationService : MvxNotifyPropertyChanged, IUnattachedAnnotationService
{
    /// <summary>
    /// Used as a suffix, not a true extension: "photo.jpg" has its metadata in "photoMetadata.dat".
    /// </summary>
    private const string MetadatFileExtension = "Metadata.dat";
    public IList<Annotation> UnattachedAnnotationCollection { get; } = new List<Annotation>();
    public event EventHandler<EventArgs> CollectionChanged;

    public void Load(string path)
    {
        // Clearing first means a missing folder still leaves an empty list and raises the event.
        Clear();

        var pathUn = Path.Combine(path, "UnAttached");
        var metaDataList = new List<string>();

        // Searches every subfolder and matches the suffix case-insensitively.
        if (Directory.Exists(pathUn)) metaDataList = Directory.GetFiles(pathUn, "*", SearchOption.AllDirectories).Where(a => a.EndsWith(MetadatFileExtension, StringComparison.InvariantCultureIgnoreCase)).ToList();

        foreach (var file in metaDataList)
        {
            if (!File.Exists(file)) continue;
            List<AnnotationMetadata> data;
            using (var stream = File.OpenRead(file))
            {
                data = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(stream);
            }
            
            // Only the first metadata entry of each file is used.
            if (data == null || data[0] == null) continue;

            var name = Path.GetFileNameWithoutExtension(data[0]?.File);

            // Files whose referenced name (trailing dots removed) is not a GUID are skipped
            // silently. The untrimmed name is kept as Name.
            if (name != null && Guid.TryParse(name.TrimEnd('.'), out var id))
                UnattachedAnnotationCollection.Add(
                    new Annotation
                    {
                        Name = name,
                        Value = Path.Combine(Path.GetDirectoryName(file) ?? string.Empty, data[0].File),
                        ParentId = Guid.NewGuid(),
                        Id = id,
                        Location = new GeoCoordinate
                        {
                            Latitude = data[0].Latitude, Longitude = data[0].Longitude, Uncertainty = data[0].Uncertainty
                        },
                        Type = data[0].Type,
                        Time = data[0].CreationDate,
                        ProfileTime = data[0].ProfileTime
                    });
        }

        OnCollectionChanged();
    }

    public void Clear()
    {
        UnattachedAnnotationCollection.Clear();
        OnCollectionChanged();
    }

    public void AddAnnotation(Annotation newAnnotation)
    {
        UnattachedAnnotationCollection.Add(newAnnotation);
        OnCollectionChanged();
    }

    public void AddAnnotation(string annotationFile)
    {
        if (!File.Exists(annotationFile)) return;

        var path = Path.GetDirectoryName(annotationFile);
        var name = Path.GetFileNameWithoutExtension(annotationFile);
        // Derives the companion metadata path from the annotation file's folder and base name.
        var metadatFileName = Path.Combine(path ?? string.Empty, name + MetadatFileExtension);

        if (string.IsNullOrEmpty(metadatFileName) || !File.Exists(metadatFileName)) return;

        var stream = File.OpenRead(metadatFileName);
        var data = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(stream);
        stream.Close();

        // Unlike Load, a non-GUID name here makes Guid.Parse throw instead of being skipped.
        var nameId = data == null ? null : Path.GetFileNameWithoutExtension(data[0]?.File);

        if (nameId != null)
        {
            var id = Guid.Parse(nameId.TrimEnd('.'));
            var annotation = new Annotation
            {
                Name = id.ToString(),
                Value = Path.Combine(Path.GetDirectoryName(annotationFile) ?? string.Empty, data[0].File),
                ParentId = Guid.NewGuid(),
                Id = id,
                Location = new GeoCoordinate
                {
                    Latitude = data[0].Latitude, Longitude = data[0].Longitude, Uncertainty = data[0].Uncertainty
                },
                Type = data[0].Type,
                Time = data[0].CreationDate,
                ProfileTime = data[0].ProfileTime,
                AnnotationMetaDataFilePath = metadatFileName
            };

            UnattachedAnnotationCollection.Add(annotation);
        }

        // Raised even when no annotation was added.
        OnCollectionChanged();
    }

    public void RemoveAnnotation(string filePath)
    {
        var guid = Path.GetFileNameWithoutExtension(filePath);
        // Matches on base file name only, so the folder and extension of filePath do not matter;
        // only the first match is removed.
        var annotations = UnattachedAnnotationCollection.Where(x => Path.GetFileNameWithoutExtension(x.Value) == guid).ToList();
        if (annotations.Any()) UnattachedAnnotationCollection.Remove(annotations.First());
    }

    private void OnCollectionChanged()
    {
        CollectionChanged?.Invoke(this, new EventArgs());
    }

    public Annotation AnnotationNewId(Annotation oldAnnotation)
    {
        if (oldAnnotation == null)
            return null;

        var id = Guid.NewGuid();
        // The old base name is used to find the old metadata file and as the text replaced by the
        // new GUID in the file path.
        var name = Path.GetFileNameWithoutExtension(oldAnnotation.File) ?? id.ToString();
        var newNameFile = oldAnnotation.File.Replace(name, id.ToString());
        var path = Path.GetDirectoryName(oldAnnotation.File);
        var oldFileNameMetadata = Path.Combine(path ?? string.Empty, name + MetadatFileExtension);

        var stream = File.OpenRead(oldFileNameMetadata);
        var serializer = new XmlSerializer(typeof(List<AnnotationMetadata>));
        var data = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(stream);
        stream.Close();

        // Returning here leaves every file on disk untouched.
        if (data == null || data[0] == null) return null;

        // The metadata is updated to point at the renamed file before it is saved under the new
        // GUID's metadata name.
        data.First().File = Path.GetFileName(newNameFile);
        var newFileName = Path.Combine(path ?? string.Empty, id + MetadatFileExtension);
        stream = new FileStream(newFileName, FileMode.Create, FileAccess.Write);
        serializer.Serialize(stream, data);
        stream.Close();

        // The file is moved only after the new metadata is written, and the old metadata is
        // deleted last.
        File.Move(oldAnnotation.File, newNameFile);
        File.Delete(oldFileNameMetadata);
        var newAnnotation = new Annotation
        {
            Name = id.ToString(),
            Value = newNameFile,
            AnnotationMetaDataFilePath = newFileName,
            ParentId = Guid.NewGuid(),
            Id = id,
            Location = new GeoCoordinate
            {
                Latitude = data[0].Latitude,
                Longitude = data[0].Longitude,
                Uncertainty = data[0].Uncertainty
            },
            Type = data[0].Type,
            Time = data[0].CreationDate,
            ProfileTime = data[0].ProfileTime
        };

        return newAnnotation;
    }
}
