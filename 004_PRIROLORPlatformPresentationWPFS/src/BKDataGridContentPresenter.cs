/*
 * Binds the element named PART_ElementToBind in the presenter's template to a column binding.
 * After the template is applied, OnApplyTemplate picks the target property from the element's
 * type. ApplyBinding then chooses InnerBinding over EffectiveBinding, adjusts the binding for
 * TextBlock and toggle targets, and either sets it or clears it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    internal class BKDataGridContentPresenter : ContentPresenter
    {
        private FrameworkElement elementToBind = null;

        /// <summary>
        /// get BindingBase
        /// </summary>
        internal BindingBase InnerBinding { get; set; }

        /// <summary>
        /// BindingBase
        /// </summary>
        internal BindingBase EffectiveBinding { get; set; }

        internal bool SetBindingOnCellContentPresenter { get; set; }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // 获取模板中的元素进行数据绑定
            elementToBind = GetTemplateChild("PART_ElementToBind") as FrameworkElement;
            if (elementToBind != null)
            {
                // CheckBox derives from ToggleButton, so both branches bind IsChecked; elements of
                // any other type are left unbound.
                if (elementToBind is CheckBox)
                    ApplyBinding(elementToBind, ToggleButton.IsCheckedProperty);
                else if (elementToBind is TextBox)
                    ApplyBinding(elementToBind, TextBox.TextProperty);
                else if (elementToBind is TextBlock)
                    ApplyBinding(elementToBind, TextBlock.TextProperty);
                else if (elementToBind is ToggleButton)
                    ApplyBinding(elementToBind, ToggleButton.IsCheckedProperty);
            }
        }


        internal void ApplyBinding(DependencyObject target, DependencyProperty property)
        {
            Binding binding;
            // Only a plain Binding is used. A MultiBinding or PriorityBinding yields null here,
            // and the target's binding is cleared instead.
            if (InnerBinding != null)
                binding = InnerBinding as Binding;
            else
                binding = EffectiveBinding as Binding;

            // A TextBlock cannot edit its text, so the binding is made one-way. These settings are
            // written onto the Binding object itself, not onto a copy.
            if (binding != null && target is TextBlock)
                binding.Mode = BindingMode.OneWay;


            if (binding != null && (target is CheckBox || target is ToggleButton))
                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;

            if (binding != null)
            {
                BindingExpressionBase bindingExpressBase = BindingOperations.SetBinding(target, property, binding);
            }
            else
                BindingOperations.ClearBinding(target, property);

        }

    }
}
