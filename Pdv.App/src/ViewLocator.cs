/*
 * Builds the view for a view model by swapping "ViewModel" for "View" in its type's full name and
 * creating that type by reflection. Match accepts only ViewModelBase objects.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Pdv.App.ViewModels;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Pdv.App;

[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control Build(object? param)
    {
        if (param is null)
            return null!;
        
        // Every occurrence is replaced, so Pdv.App.ViewModels.VendaViewModel becomes
        // Pdv.App.Views.VendaView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        
        // A name that doesn't resolve shows a placeholder instead of throwing.
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
