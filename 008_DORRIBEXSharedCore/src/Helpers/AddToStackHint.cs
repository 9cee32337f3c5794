/*
 * Presentation hint asking the presenter to add a view to the navigation stack.
 */
using System;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Helpers;

public class AddToStackHint(): MvxPresentationHint
{
    public Type ViewToAdd { get; set; }
    public bool JustBelowTop { get; set; } = false;
}
