/*
 * Backs a license agreement screen. The agreement HTML is read from a file beside the app assembly
 * when the view model is built. A command that is enabled only while IsUserAgree is true moves the
 * main window to step 1 and records the acceptance.
 */
using System;
using System.IO;
using ReactiveUI;

namespace Jaldedor.ViewModels
{
    public class LicenseAgreementViewModel: ViewModelBase
    {
        public LicenseAgreementViewModel() { }


        /// <summary>
        /// This runs as a field initializer, so a missing licenseagreement.html makes construction
        /// throw.
        /// </summary>
        private string _LicenseAgreementHtml = File.OpenText(Path.Combine(Path.GetDirectoryName(new Uri(typeof(App).Assembly.CodeBase).LocalPath), "licenseagreement.html")).ReadToEnd();

        public string LicenseAgreementHtml
        {
            get { return _LicenseAgreementHtml; }
            set { this.RaiseAndSetIfChanged(ref _LicenseAgreementHtml, value); }
        }

        private bool _IsUserAgree = false;

        public bool IsUserAgree
        {
            get { return _IsUserAgree; }
            set { this.RaiseAndSetIfChanged(ref _IsUserAgree, value); }
        }

        public ReactiveUI.IReactiveCommand IAgreeCommand
        {
            get
            {
                return ReactiveUI.ReactiveCommand.Create(() => {
                    MainWindowViewModel.Current.CurrentStep = 1;

                    Services.DBService.Set(Services.DBService.LICENSE_KEY, "true");
                }, this.WhenAny(x => x.IsUserAgree, x => x.Value));
            }
        }
    }
}
