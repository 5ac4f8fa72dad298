using BrariNia.Services;
using System;
using System.Windows.Controls;

namespace BrariNia.Modules.SelectVersionModule
{
    /// <summary>
    /// Lists the store's versions of one system and install type; Install or Cancel answers
    /// through the callback.
    /// </summary>
    public partial class SelectVersion : UserControl
    {
        public SelectVersionViewModel ViewModel => (SelectVersionViewModel)DataContext;

        public SelectVersion(StoreService storeService, PelrovanSystem system, InstallType installType, Action<bool, PelrovanSystem, InstallType, string> callBack)
        {
            InitializeComponent();
            DataContext = new SelectVersionViewModel(storeService, system, installType, callBack);
            _ = ViewModel.LoadAsync();
        }
    }
}
