/*
 * Pairs a category name with the collection of package cards passed in, keeping that same
 * collection instance, so later changes to it show through this group.
 */
using System.Collections.ObjectModel;

namespace WelvoRa.UI.ViewModels;

public sealed class CategoryGroup
{
    public string Name { get; }

    public ObservableCollection<PackageCardViewModel> Packages { get; }

    public CategoryGroup(string name, ObservableCollection<PackageCardViewModel> packages)
    {
        Name = name;
        Packages = packages;
    }
}
