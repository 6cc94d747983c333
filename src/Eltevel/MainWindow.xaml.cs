/*
 * Fills a list with one VirtualAdapter per entry of dialer.pbk, then one per network interface of
 * the machine. Picking an item hands it, with the matching entry's phone number, to the single
 * VirtualInterface built over routes.txt. The buttons forward dial, cancel and hang-up to that
 * interface. State changes raised by the interface are marshalled onto the UI thread before the
 * state text is redrawn.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using DotRas;

namespace Eltevel
{
    /// <summary>
    /// Lists the phone book's entries and the machine's network adapters; the one picked is
    /// driven through one VirtualInterface.
    /// </summary>
    public partial class MainWindow : Window
    {
        private VirtualInterface Interface;
        private RasPhoneBook PhoneBook;

        public MainWindow()
        {
            InitializeComponent();

            String folder = AppDomain.CurrentDomain.BaseDirectory;
            // Built once; each later selection rebinds this same instance through
            // Lin_UpdateAdapter rather than creating a new one.
            this.Interface = new VirtualInterface(Path.Combine(folder, "routes.txt"), TS_INTERFACES.Primary, new AdapterFunctionsRAS(), new AdapterFunctionsWMI(), false, null);
            // Dialing and the watcher raise the event on other threads.
            this.Interface.adapterstatechanged += (sender, e) => this.Dispatcher.BeginInvoke(new Action(this.ShowState));

            this.PhoneBook = new RasPhoneBook();
            // Open reads the file with File.ReadAllLines, so a missing dialer.pbk throws here and
            // the window is never built.
            this.PhoneBook.Open(Path.Combine(folder, "dialer.pbk"));
            foreach (RasEntry entry in this.PhoneBook.Entries)
            {
                // The id is the list's count before the add, so entries get 0, 1, 2 and the
                // network adapters carry on numbering from there.
                this.adapterList.Items.Add(new VirtualAdapter(entry.Name, (UInt32)this.adapterList.Items.Count, TS_ADAPTER_TYPES.RASDevice, 0));
            }
            foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                this.adapterList.Items.Add(new VirtualAdapter(netInterface.Name, (UInt32)this.adapterList.Items.Count, TS_ADAPTER_TYPES.NetworkAdapter, 0));
            }
            // Binds the first adapter, so the buttons always have one to act on.
            this.adapterList.SelectedIndex = 0;
        }

        private void AdapterSelected(Object sender, SelectionChangedEventArgs e)
        {
            VirtualAdapter adapter = (VirtualAdapter)this.adapterList.SelectedItem;
            // A network adapter usually matches no entry and gets a null phone number; one whose
            // name equals an entry's name, ignoring case, would get that entry's number.
            RasEntry entry = this.PhoneBook.Entries.FirstOrDefault(x => adapter.Equals(x.Name));
            this.Interface.Lin_UpdateAdapter(adapter, adapter.GetEntryName(), entry == null ? null : entry.PhoneNumber);
            this.ShowState();
        }

        private void ShowState()
        {
            // Runs only on the UI thread: directly from AdapterSelected, or through the Dispatcher
            // when the event comes from another thread.
            this.stateText.Text = this.Interface.GetState().ToString();
        }

        private void ConnectClick(Object sender, RoutedEventArgs e)
        {
            this.Interface.Dial();
        }

        private void CancelClick(Object sender, RoutedEventArgs e)
        {
            this.Interface.DialCancel();
        }

        private void DisconnectClick(Object sender, RoutedEventArgs e)
        {
            this.Interface.Disconnect();
        }
    }
}
