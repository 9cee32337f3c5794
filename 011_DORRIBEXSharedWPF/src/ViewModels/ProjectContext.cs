/*
 * Bundles a path, name, size and date with a parent view model, and exposes that parent's text
 * provider through a string indexer so views can look up localized text by key.
 */
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.IO;
using System.Windows;

namespace DORRIBEX.Shared.WPF.ViewModels;

public class ProjectContext
{
    public string Path { get; set; }
    
    public string Name { get; set; }
    
    public long Size { get; set; }

	public DateTime Date { get; set; }
    
    public HandleCrashedProjectsViewModel Parent { get; set; }
    
    public ProjectContext(HandleCrashedProjectsViewModel parent)
    {
        Parent = parent;
    }

    /// <summary>
    /// Returns null when the parent or its text provider is null.
    /// </summary>
    public string this[string key] => Parent?.TextProvider?.GetText(string.Empty, string.Empty, key);
}
