/*
 * Pairs an account with this machine through a dialog. When the window loads, a worker task
 * creates a self-signed certificate for the host name and then enables Add. Add sends the account
 * name, password, certificate public key and thumbprint to the server without waiting for the
 * reply. The reply is handled back on the UI thread. On success, a LinkedObvilinAccount is built
 * and DialogResult is set to true. On any failure a message is shown and Add can be used again. A
 * caller reads ResultLinkedObvilinAccount after ShowDialog returns true.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Obvilin.ClientCommon;
using Obvilin.Common.BackendTypes;
using Obvilin.RemoteStatus.Client.Common;

namespace Obvilin.RemoteStatus.Client
{
    /// <summary>
    /// Window to pair Obvilin account
    /// </summary>
    public partial class PairAccountWindow : Window
    {
        /// <summary>
        /// Stays null unless the server reports Success, so it is null after Cancel or a failed
        /// attempt.
        /// </summary>
        private LinkedObvilinAccount _resultLinkedObvilinAccount = null;
        /// <summary>
        /// The worker task in the Loaded handler writes this, and the Add click handler reads it.
        /// The success path passes it on to the new LinkedObvilinAccount.
        /// </summary>
        private CertificateGeneration.GeneratedCertificateBundle _generatedCert = null;

        public PairAccountWindow()
        {
            this.InitializeComponent();
        }

        internal LinkedObvilinAccount ResultLinkedObvilinAccount { get { return _resultLinkedObvilinAccount; } }
        private void ButtonAdd_OnClick(object sender, RoutedEventArgs e)
        {
            // Disabling Add stops a second request while one is still pending. Both failure paths
            // enable it again, while success closes the window instead.
            this.buttonAdd.IsEnabled = false;

            // The name is read once here on the UI thread and captured, so the continuation and
            // its log lines never touch the text box.
            var acctName = this.textObvilinAccount.Text;
            var reg = Obvilin.BackendTypes.Requests.RemoteStatus.RegisterAccessClient_v1Async(
                Constants.ServerEndpoint,
                new RemoteStatusAccessClientRegisterJson_v1()
                {
                    ClientProduct = Constants.RemoteStatusConsoleProduct,
                    ClientVersion = Constants.RemoteStatusConsoleVersion,
                    ObvilinAccount = acctName,
                    AccessCertificate = new RemoteStatusCertificateJson_v1()
                    {
                        CertificatePublicKey = _generatedCert.PublicKey,
                        Thumbprint = _generatedCert.Thumbprint,
                    },
                    Password = this.passwordPassword.Password
                });
            wLog2.Log("Trying to pair account " + acctName + " with certificate public key "
                + _generatedCert.PublicKey + " and thumbprint " + _generatedCert.Thumbprint, 0);
            // ContinueWith is given no scheduler here, so the continuation need not run on the UI
            // thread. That is why each branch goes through Dispatcher.BeginInvoke before it
            // touches controls, DialogResult or MessageBox.
            reg.ContinueWith(
                new Action<Task<RemoteStatusAccessClientRegisterResult_v1>>(
                    t =>
                        {
                            // This check must come before t.Result, because reading Result on a
                            // faulted or cancelled task throws. Any exception, not only a network
                            // error, ends in the "could not be reached" message.
                            if (t.IsFaulted || t.IsCanceled)
                            {
                                this.Dispatcher.BeginInvoke(new Action(
                                    () =>
                                        {
                                            wLog2.Log("Failed to reach the server to pair account " + acctName + ": " + t.Exception, 0);
                                            MessageBox.Show("The Obvilin server could not be reached. Please try again.");
                                            buttonAdd.IsEnabled = true;
                                        }));
                                return;
                            }
                            var result = t.Result;

                            // Every status other than Success leads to the same message about a
                            // wrong account or password.
                            if (result.ResultStatus == PlainStatus.Success)
                            {
                                this.Dispatcher.BeginInvoke(new Action(
                                    () =>
                                        {
                                            // The result is assigned before DialogResult is set,
                                            // because setting DialogResult closes the window. This
                                            // way ResultLinkedObvilinAccount is already filled
                                            // when ShowDialog returns true.
                                            this._resultLinkedObvilinAccount =
                                                LinkedObvilinAccount.CreateWithGeneratedCertificate(
                                                    acctName,
                                                    this._generatedCert,
                                                    result.AccountID,
                                                    result.RemoteStatusAccountID,
                                                    result.RemoteStatusAccessClientID,
                                                    this.Dispatcher);
                                            // The computer list that came with the register reply
                                            // fills the new account, so it starts with data before
                                            // any later update.
                                            this._resultLinkedObvilinAccount.UpdateComputers(result.Computers);
                                            this.DialogResult = true;
                                            wLog2.Log("Successfully paired account " + acctName, 0);
                                        }));
                            }
                            else
                            {
                                this.Dispatcher.BeginInvoke(new Action(
                                    () =>
                                        {

                                            wLog2.Log("Failed to pair account " + acctName, 0);
                                            MessageBox.Show("The Obvilin account does not exist, or the Obvilin account does not have this password.");
                                            buttonAdd.IsEnabled = true;
                                        }));
                            }
                        }));
        }

        private void PairAccountWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Certificate generation runs on a worker thread so the window can appear and respond
            // meanwhile. _generatedCert stays null until this task has finished, so Add is enabled
            // only then.
            Task.Factory.StartNew(
                new Action(
                    () =>
                        {
                            var hostname = System.Net.Dns.GetHostName();
                            this._generatedCert = CertificateGeneration.GenerateSelfSignedCertificate(hostname);
                            wLog2.Log("Generated self signed certificate for hostname " + hostname
                                + " with certificate public key " + this._generatedCert.PublicKey + " and thumbprint " + this._generatedCert.Thumbprint, 0);
                            // The button changes only after _generatedCert has been assigned on
                            // this worker thread, so a click always finds a certificate.
                            this.Dispatcher.BeginInvoke(new Action(() => buttonAdd.IsEnabled = true));
                        }));
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false closes the window and makes ShowDialog return false,
            // with ResultLinkedObvilinAccount left null.
            this.DialogResult = false;
        }
    }
}
