/*
 * Pins down, with xUnit theories and facts, behaviour of shared helpers: stubbing and packing of
 * relay status data, combining current values, the static file logger, version naming, identifier
 * hashing and request retrial. Each test builds its own inputs. The logger test alone touches
 * static state and disk, starting the logger against a fresh temporary folder that it cancels and
 * deletes afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Obvilin.BackendTypes;
using Obvilin.ClientCommon;
using Obvilin.Common;
using Obvilin.Common.BackendTypes;
using Obvilin.ProviderInterface;
using Obvilin.RemoteStatus.Common.Communication;
using Xunit;

namespace Obvilin.Tests
{
    public class SharedRulesTests
    {
        [Theory]
        [InlineData(99, false)]
        [InlineData(100, true)]
        public void BanSection_IsStubbedFrom100Bans_AndTheStubKeepsTimeTagAndCount(int bans, bool stubbed)
        {
            // Count and the array length are set to the same number, so 99 and 100 sit on either
            // side of the stubbing threshold whichever of the two it reads.
            var section = new RemoteStatusRelayBanSectionWrapper
            {
                LastUpdatedUtc = new DateTime(2024, 3, 2, 10, 0, 0, DateTimeKind.Utc), EntityTag = 7, Count = bans,
                BanInfo = new RemoteStatusRelayBanInfo { Bans = new RemoteStatusRelayBanInstruction[bans] }
            };
            Assert.Equal(stubbed, section.ShouldBeStubbed());

            // The 99-ban case is stubbed too, so Stub is expected to work whether or not
            // ShouldBeStubbed says it should.
            var stub = (RemoteStatusRelayBanSectionWrapper)section.Stub();
            Assert.True(stub.IsStubbed());
            Assert.Equal((section.LastUpdatedUtc, 7, bans), (stub.LastUpdatedUtc, stub.EntityTag, stub.Count));
        }

        [Theory]
        [InlineData("10.0.0.1", typeof(RemoteStatusRelayIPSingle))]
        [InlineData("10.0.0.1-10.0.0.1", typeof(RemoteStatusRelayIPSingle))]
        [InlineData("10.0.0.1-10.0.0.2", typeof(RemoteStatusRelayIPSpan))]
        public void RelayIPRangeMake_PacksOneAddressAsSingleAndMoreAsSpan(string range, Type packed)
        {
            // A range whose ends are equal, as in the second case, packs the same way as a bare
            // address.
            var made = RemoteStatusRelayIPRange.Make(IPRange.TryParse(range));
            Assert.IsType(packed, made);
            Assert.Equal(range.Split('-').Last(), made.IPRange.LastAddress.ToString());
        }

        /// <summary>
        /// A Subject replays nothing, so subscribers see only later OnNext calls while Value holds
        /// the seed.
        /// </summary>
        sealed class NotYetEmitted<T> : ICurrentValue<T>
        {
            public readonly Subject<T> Source = new Subject<T>();
            public T Value { get; set; }
            public IObservable<T> Observable => Source;
            public IDisposable Subscribe(IObserver<T> observer) => Source.Subscribe(observer);
        }

        [Fact]
        public void CombinedValues_GivesTheSeedUntilEverySourceEmits_ThenTheLatestCombination()
        {
            var number = new NotYetEmitted<int> { Value = 1 };
            var text = new NotYetEmitted<string> { Value = "a" };
            var combined = number.CombinedValues(text, (n, t) => t + n);
            // The seed is built from the current Values: "a" + 1 gives "a1".
            Assert.Equal("a1", combined.Value);

            number.Source.OnNext(2);
            // Only one source has emitted, so the combination still holds the seed rather than
            // "a2".
            Assert.Equal("a1", combined.Value);
            text.Source.OnNext("b");
            // Both sources have now emitted: "b" + 2 gives "b2".
            Assert.Equal("b2", combined.Value);
        }

        [Fact]
        public async Task wLog2_WritesAStartedLogsEntriesToItsDatedFile_OnceFlushed_AndWhatIsBufferedWhenCancelled()
        {
            // A GUID in "N" format gives each run its own empty folder.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var cts = new CancellationTokenSource();
            try
            {
                wLog2.StartwLog(cts.Token, folder, "test");
                wLog2.Log("first entry", 10, "Tests");
                wLog2.Log("second entry", 20, "Tests");
                await wLog2.FlushAsync();

                // The overloads without a class name record their caller; cancelling writes them.
                wLog2.SetSpecialLogSections(new[] { "tests" });
                wLog2.Log("own entry", 20);
                wLog2.LogIfSection("tests", "own section entry", 20);
                // Clears the static section list again so it does not carry over to other code
                // that logs.
                wLog2.SetSpecialLogSections(new string[0]);
                var pendingFlush = wLog2.FlushAsync();
                cts.Cancel();
                // The timeout makes a logger that never finishes fail the test instead of hanging
                // it.
                await pendingFlush.WaitAsync(TimeSpan.FromSeconds(10));

                // Each line is split on ';', with field 2 holding the class and field 5 the
                // message.
                var fields = File.ReadAllLines(Path.Combine(folder, "test_log_" + DateTime.Today.ToString("yyyy-MM-dd") + ".txt")).Select(l => l.Split(';')).ToArray();
                Assert.Equal(new[] { "first entry", "second entry" }, fields.Where(f => f[2] == "Tests").Select(f => f[5]));
                Assert.Equal(new[] { "own entry", "own section entry" }, fields.Where(f => f[2].StartsWith(typeof(SharedRulesTests).FullName)).Select(f => f[5]));
            }
            finally
            {
                // Cancelling again covers assertions that fail before the earlier cancel.
                cts.Cancel();
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("6.1.7601", false, "Windows 7")]
        [InlineData("10.0.17763", true, "Windows Server 2019")]
        [InlineData("6.2.9200", true, "Windows Server 2012")]
        [InlineData("not a version", false, "Unknown version (invalid)")]
        public void GetWindowsVersion_NamesClientAndServerVersions(string version, bool isServer, string name)
        {
            // An unparsable string yields the fixed "Unknown version (invalid)" text rather than
            // throwing.
            Assert.Equal(name, WindowsVersion.GetWindowsVersion(version, isServer));
        }

        [Fact]
        public void ComputerIdentifier_DoesNotDependOnTheOrderOfAddressPairs()
        {
            var pairs = new[] { Tuple.Create("10.0.0.2", "00-11"), Tuple.Create("10.0.0.1", "00-22") };
            // Reversing the pairs must leave the server part unchanged.
            Assert.Equal(ComputerIdentifierHashing.MakeToServerPart(pairs), ComputerIdentifierHashing.MakeToServerPart(pairs.Reverse().ToArray()));
        }

        [Theory]
        [InlineData(2, 3, true)]
        [InlineData(9, 2, false)]
        public async Task WithRetrial_RetriesOnThePattern_AndFaultsAfterTheLastPause(int failures, int pauses, bool succeeds)
        {
            int calls = 0;
            // calls is incremented before the comparison, so the first failures calls fault and
            // the rest return "ok".
            var request = Requests.RetryLogic.WithRetrial(
                () => ++calls <= failures ? Task.FromException<string>(new InvalidOperationException("down")) : Task.FromResult("ok"),
                _ => { }, Enumerable.Repeat(TimeSpan.FromMilliseconds(1), pauses).ToArray());

            if (succeeds)
                Assert.Equal("ok", await request);
            else
                await Assert.ThrowsAsync<InvalidOperationException>(() => request);
            // Both cases make 3 calls: 2 failures then success, or one first try plus one per
            // pause (2), all failing.
            Assert.Equal(3, calls);
        }
    }
}
