/*
 * Event data naming the control that received focus; the name stays settable afterwards.
 */
using System;

namespace DORRIBEX.Shared.WPF.Models
{
    public class FieldGotFocusEvenArgs : EventArgs
    {
        public FieldGotFocusEvenArgs(string controlName)
        {
            ControlName = controlName;
        }

        public string ControlName { get; set; }
    }
}
