/*
 * Builds TextBlock controls whose Text is bound to a single property through a compiled binding
 * path, and the two public builders differ only in which property info they hand to the shared
 * helper.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;

namespace TrailApp.Views.Pages;

public partial class LedgerPage : UserControl {
    private class XamlClosure_12 {
        public static object Build_37(IServiceProvider serviceProvider) {
            return BuildBoundTextBlock(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.zyc());
        }

        public static object Build_38(IServiceProvider serviceProvider) {
            return BuildBoundTextBlock(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.aavs());
        }

        private static object BuildBoundTextBlock(IServiceProvider serviceProvider, IPropertyInfo property) {
            var context = CreateContext(serviceProvider);
            var textBlock = new TextBlock();
            context.IntermediateRoot = textBlock;
            ((ISupportInitialize)textBlock).BeginInit();
            // Making the TextBlock the current parent lets the binding extension resolve its
            // target from the context, and it is popped once the binding is attached.
            context.PushParent(textBlock);
            // The path reads the property through an INotifyPropertyChanged accessor, so the Text
            // updates when the source raises change notifications.
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            var extension = new CompiledBindingExtension(path);
            context.ProvideTargetProperty = TextBlock.TextProperty;
            var binding = extension.ProvideValue(context);
            // Clearing the target property keeps this context from carrying it past this binding.
            context.ProvideTargetProperty = null;
            textBlock.Bind(TextBlock.TextProperty, (BindingBase)binding);
            context.PopParent();
            ((ISupportInitialize)textBlock).EndInit();
            return textBlock;
        }
    }
}
