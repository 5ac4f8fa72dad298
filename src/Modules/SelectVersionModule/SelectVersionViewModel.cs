/*
 * Lists the stored versions of one system and install type, newest first, and lets the user pick
 * one. After construction, LoadAsync must be awaited to fill Items and preselect the newest entry.
 * Install is enabled only while a non-blank version is selected, and both commands report through
 * the callback with a flag that says whether to install.
 */
using Prism.Commands;
using BrariNia.Models;
using BrariNia.Modules.Messagebox;
using BrariNia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace BrariNia.Modules.SelectVersionModule;

public class SelectVersionViewModel : Bindable
{
    readonly StoreService _storeService;
    readonly PelrovanSystem _system;
    readonly InstallType _installType;
    readonly Action<bool, PelrovanSystem, InstallType, string> _callBack;

    string _selectedVersion;
    public string SelectedVersion
    {
        get => _selectedVersion;
        set
        {
            this.SetProperty(ref _selectedVersion, value);
            // Re-evaluates the Install predicate each time the selection changes.
            InstallCommand.RaiseCanExecuteChanged();
        }
    }
    
    ObservableCollection<string> _items;
    public ObservableCollection<string> Items
    {
        get => _items;
        set => this.SetProperty(ref _items, value);
    }

    public DelegateCommand InstallCommand { get; set; }
    public DelegateCommand CancelCommand { get; set; }

    public SelectVersionViewModel(StoreService storeService, PelrovanSystem system, InstallType installType, Action<bool, PelrovanSystem, InstallType, string> callBack)
    {
        this._storeService = storeService;
        this._system = system;
        this._installType = installType;

        _callBack = callBack;

        // Install passes true with the selected version. Its predicate reads the field directly,
        // so the command turns on once SelectedVersion is set.
        InstallCommand = new DelegateCommand(delegate() { this._callBack(true, system, _installType, _selectedVersion); }, delegate() { return !string.IsNullOrWhiteSpace(_selectedVersion); });
        // Cancel passes false and an empty version.
        CancelCommand = new DelegateCommand(delegate() { this._callBack(false, system, _installType, string.Empty); });
    }

    internal async Task LoadAsync()
    {
        try
        {
            var versions = await _storeService.GetSystemVersionsAsync(_system, _installType);

            var dic = new Dictionary<string, SystemEntity>();

            foreach (var item in versions)
            {
                var version = String.Empty;

                // Pads each part to three digits so the descending string sort is numeric. For
                // example, "2.0.11" becomes "002000011", which ranks above "1.12.0", or
                // "001012000". A duplicate padded key throws, and the catch below reports it.
                foreach (var s in item.version.Split('.'))
                {
                    version += s.PadLeft(3, '0');
                }

                dic.Add(version, item);
            }

            versions = dic.OrderByDescending(v => v.Key)
                .Select(v => v.Value)
                .ToList();

            Items = versions.Select(v => v.blobName).ToObservableCollection();

            // An empty result leaves the previous selection unchanged.
            if (Items?.Count > 0)
            {
                this.SelectedVersion = Items[0];
            }
        }
        catch (Exception ex)
        {
            // On failure, Items and the selection keep their previous values.
            MessageBoxView.Show("Failed loading versions from store. Ex=" + ex.Message);
        }
    }
}
