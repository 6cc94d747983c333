using System;
using System.IO;
using System.Linq;
using Eltevel;
using Xunit;

// DotRas's stand-in and the log keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eltevel.Tests
{
    public class InterfaceTests
    {
        /// <summary>
        /// The application base directory, the same folder MainWindow reads routes.txt and
        /// dialer.pbk from and Constants writes the log to.
        /// </summary>
        internal static readonly String Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Builds the interface as the main window does.
        /// </summary>
        internal static VirtualInterface NewInterface(String routes)
        {
            return new VirtualInterface(Path.Combine(Folder, routes), TS_INTERFACES.Primary, new AdapterFunctionsRAS(), new AdapterFunctionsWMI(), false, null);
        }

        /// <summary>
        /// Shares the file for writing, so that a dial thread that logs meanwhile is not refused.
        /// </summary>
        internal static String ReadLog()
        {
            // FileMode.Open throws if nothing has been logged since the log file was deleted.
            using (StreamReader reader = new StreamReader(new FileStream(Constants.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ReadsTheRouteFileAndLogsAMissingOne()
        {
            // One line holds a network and one does not; the test checks only that the import is
            // logged, not which routes were kept.
            File.WriteAllText(Path.Combine(Folder, "routes-test.txt"), "route 10.20.0.0/16 via vpn\nno route\n");
            NewInterface("routes-test.txt");
            Assert.Contains("Successfully imported routes from " + Path.Combine(Folder, "routes-test.txt"), ReadLog());

            // A missing route file must not throw out of the constructor; the last log line that
            // names it must be an Error line.
            Assert.NotNull(NewInterface("routes-missing.txt"));
            Assert.Contains("Error", ReadLog().Split('\n').Last(l => l.Contains("routes-missing.txt")));

            Assert.Equal("10.20.0.0/16", Constants.ipAndMaskPattern.Match("route 10.20.0.0/16 via vpn").Value);
            Assert.False(Constants.ipAndMaskPattern.Match("route 10.20.0.0 via vpn").Success);
        }

        /// <summary>
        /// up0 is up and down0 is down in the test run's network namespace (see tests/run).
        /// </summary>
        [Fact]
        public void ReadsAPlainAdaptersState()
        {
            VirtualInterface vi = NewInterface("routes.txt");
            Int32 changes = 0;
            vi.adapterstatechanged += (sender, e) => changes++;

            // Given in upper case, the name still binds to up0, because AdapterFunctionsWMI
            // matches names through Equals, which ignores case; the bound interface keeps its own
            // lower-case name.
            vi.Lin_UpdateAdapter(new VirtualAdapter("UP0", 0, TS_ADAPTER_TYPES.NetworkAdapter, 0), "UP0", null);
            Assert.Equal(TS_STATES.Connected, vi.GetState());
            Assert.Equal("up0", vi.GetAdapter().GetNetworkInterface().Name);
            // One adapterstatechanged is expected per rebind, whether the state found is Connected
            // or Disconnected.
            Assert.Equal(1, changes);

            vi.Lin_UpdateAdapter(new VirtualAdapter("down0", 0, TS_ADAPTER_TYPES.NetworkAdapter, 0), "down0", null);
            Assert.Equal(TS_STATES.Disconnected, vi.GetState());
            Assert.Equal(2, changes);
        }

        [Fact]
        public void AdaptersAreEqualByEntryNameIgnoringCase()
        {
            VirtualAdapter adapter = new VirtualAdapter("Office VPN", 0, TS_ADAPTER_TYPES.RASDevice, 0);
            // Equals accepts a plain string or another adapter; only the entry name counts, not
            // the id, the type or the last argument.
            Assert.True(adapter.Equals("office vpn"));
            Assert.True(adapter.Equals(new VirtualAdapter("OFFICE VPN", 1, TS_ADAPTER_TYPES.NetworkAdapter, 2)));
            Assert.False(adapter.Equals(new VirtualAdapter("Home VPN", 0, TS_ADAPTER_TYPES.RASDevice, 0)));
            Assert.False(adapter.Equals(null));
            // Null and DBNull give false, but an unrelated type such as an Int32 is expected to
            // make Equals throw InvalidCastException.
            Assert.False(adapter.Equals(DBNull.Value));
            Assert.Throws<InvalidCastException>(() => adapter.Equals(42));
        }

        [Fact]
        public void LogsToTheFileAndToTheBuffer()
        {
            Constants.AppendToLog(LOG_TYPE.Info, "to the file");
            Constants.AppendToLogBuffer(LOG_TYPE.Error, "to the buffer");
            // AppendToLog writes only to the file and AppendToLogBuffer only to memory; each line
            // carries an HH:mm:ss time and then the type name.
            Assert.Matches(@"\d\d:\d\d:\d\d Info to the file", ReadLog());
            Assert.DoesNotContain("to the buffer", ReadLog());
            Assert.Contains("Error to the buffer", Constants.LogBuffer.ToString());
        }
    }
}
