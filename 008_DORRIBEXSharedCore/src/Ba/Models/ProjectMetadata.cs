/*
 * Holds a project's name and creation date as settable properties.
 */
using System;

namespace DORRIBEX.Shared.Core.Ba.Models;

public class ProjectMetadata
{
    public DateTime CreationDate { get; set; }
    public string Name { get; set; }
}
