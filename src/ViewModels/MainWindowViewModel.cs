/*
 * Drives the top-level screen flow. A static table maps steps 0 to 3 to the license, server
 * settings, login and main screen view models, and CurrentStep selects which one is active. The
 * constructor publishes the instance as Current and picks the starting step from stored settings.
 */
using ReactiveUI;
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Jaldedor.Models;
using Jaldedor.Python;
using Jaldedor.ViewModels.InnerViewModels.MainScreenViewModels;
using Jaldedor.Services;
using Serilog;
using Newtonsoft.Json;

namespace Jaldedor.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        public static MainWindowViewModel Current;

        private uint _CurrentStep;

        /// <summary>
        /// Being static, this table shares the same four inner view models across every instance;
        /// they are built once in the static constructor.
        /// </summary>
        private static Dictionary<uint, ViewModelBase> InnerViewModels =
            new Dictionary<uint, ViewModelBase>();

        public uint CurrentStep
        {
            get => _CurrentStep;
            set
            {
                this.RaiseAndSetIfChanged(ref _CurrentStep, value);
                // Only step 0 needs the license text, which is read from licenseagreement.html
                // next to the app assembly. Any other step empties it.
                if (_CurrentStep != 0)
                {
                    (LicenseAgreementViewModel as LicenseAgreementViewModel).LicenseAgreementHtml = string.Empty;
                }
                else
                {
                    (LicenseAgreementViewModel as LicenseAgreementViewModel).LicenseAgreementHtml = File.OpenText(Path.Combine(Path.GetDirectoryName(new Uri(typeof(App).Assembly.CodeBase).LocalPath), "licenseagreement.html")).ReadToEnd();
                }
            }
        }

        static MainWindowViewModel()
        {
            InnerViewModels.Clear();
            InnerViewModels.Add(0, new LicenseAgreementViewModel());
            InnerViewModels.Add(1, new ServerSettingsViewModel());
            InnerViewModels.Add(2, new LoginViewModel());
            InnerViewModels.Add(3, new MainScreenViewModel());
        }

        public ViewModelBase LicenseAgreementViewModel => InnerViewModels[0];
        public ViewModelBase ServerSettingsViewModel => InnerViewModels[1];
        public ViewModelBase LoginViewModel => InnerViewModels[2];
        public ViewModelBase MainScreenViewModel => InnerViewModels[3];

        public MainWindowViewModel()
        {
            Current = this;
            Load();
        }

        /// <summary>
        /// Swaps in a fresh main screen view model at index 3 and raises the change so the bound
        /// view picks up the new instance.
        /// </summary>
        public void ClearMainScreenModel()
        {
            InnerViewModels[3] = new MainScreenViewModel();
            this.RaisePropertyChanged("MainScreenViewModel");
        }

        private async void Load()
        {
            // With a stored token, the main screen loads its data and opens directly. Otherwise
            // the first missing item decides: no license gives step 0, no port or IP gives step 1,
            // and otherwise step 2 opens login.
            if (string.IsNullOrWhiteSpace(DBService.Get(DBService.TOKEN_KEY)))
            {
                if (string.IsNullOrWhiteSpace(DBService.Get(DBService.LICENSE_KEY)))
                {
                    CurrentStep = 0;
                }
                else if (string.IsNullOrWhiteSpace(DBService.Get(DBService.PORT_KEY)) || string.IsNullOrWhiteSpace(DBService.Get(DBService.IP_KEY)))
                {
                    CurrentStep = 1;
                }
                else
                {
                    CurrentStep = 2;
                }
            }
            else
            {
                (MainScreenViewModel as MainScreenViewModel).LoadData();
                CurrentStep = 3;
            }
        }
    }
}
