/*
 * Verifies that relay messages survive a MessagePack round trip. RoundTrip packs a message inside
 * a RemoteStatusRelayMessageFrame, unpacks it and checks that the concrete type came back.
 * AssertSameValues then compares the original and the copy by their Newtonsoft JSON text, so every
 * public value counts without per-field equality code. One test sends each known message type
 * once, one covers the sectioned status with its IPv6 and null-field cases, and one covers
 * PollMessagesResult with each kind of relayed data.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using MsgPack.Serialization;
using Newtonsoft.Json;
using Obvilin.ProviderInterface;
using Obvilin.RemoteStatus.Common.Communication;
using Xunit;

namespace Obvilin.Tests
{
    public class RelayMessagePackingTests
    {
        /// <summary>
        /// The added ticks give the timestamp sub-second digits, so a round trip that lost ticks or
        /// the UTC kind would change the JSON text and fail the comparison.
        /// </summary>
        static readonly DateTime Updated = new DateTime(2024, 3, 5, 6, 7, 8, DateTimeKind.Utc).AddTicks(1234);

        static T RoundTrip<T>(T message) where T : RemoteStatusRelayMessage
        {
            // The serializer is built for the frame, not for the message type, so the frame's Data
            // property must carry the concrete message type through packing.
            var serializer = MessagePackSerializer.Get<RemoteStatusRelayMessageFrame>();
            var bytes = serializer.PackSingleObject(new RemoteStatusRelayMessageFrame { Data = message });
            var copy = serializer.UnpackSingleObject(bytes).Data;
            // The copy must come back as exactly the original's runtime type, because the cast
            // below and the value comparison both depend on it.
            Assert.IsType(message.GetType(), copy);
            return (T)copy;
        }

        static void AssertSameValues(object expected, object actual)
        {
            // Comparing serialized text checks nested arrays and objects by value. Both sides have
            // the same runtime types, so their properties serialize in the same order.
            Assert.Equal(JsonConvert.SerializeObject(expected), JsonConvert.SerializeObject(actual));
        }

        /// <summary>
        /// Builds the IPv4 wrapper directly rather than through a factory.
        /// </summary>
        static RemoteStatusRelayIPv4Address V4(string address) => new RemoteStatusRelayIPv4Address { IPAddress = IPAddress.Parse(address) };

        [Fact]
        public void EveryRelayMessageType_RoundTripsInAFrame_WithItsTypeAndValues()
        {
            // One ban-info wrapper is shared by the status announcement and the ban-info response,
            // so both carry a ban with a span range and a timestamp.
            var banInfo = new RemoteStatusRelayBanInfoWrapper
            {
                BansLastUpdated = Updated, Count = 1, EntityTag = "e1",
                BanInfo = new RemoteStatusRelayBanInfoOld
                {
                    Providers = new[] { "rdp" },
                    Bans = new[] { new RemoteStatusRelayBanInstruction { EndDateUTC = Updated, Reportable = true, FilteredIPRange = RemoteStatusRelayIPRange.Make(new IPSpan(IPAddress.Parse("10.0.0.1"), IPAddress.Parse("10.0.0.9"))) } }
                }
            };
            // One instance of each message type. Fresh GUIDs are fine here because each message is
            // compared only with its own copy.
            var messages = new RemoteStatusRelayMessage[]
            {
                new RemoteStatusRelayPleaseAnnounceStatus { Space = 3 },
                new RemoteStatusRelayConsoleAffectedClientList { Space = 4 },
                new RemoteStatusRelayStatusAnnouncement
                {
                    Status = new RemoteStatusRelayStatusResult
                    {
                        ServiceName = "svc", WindowsVersion = "10.0", WindowsVersionIs64Bit = true, ClientVersion = "2.1",
                        IPAddresses = new[] { V4("192.168.1.2") }, BanInfo = banInfo,
                        ExportableSettings = new RemoteStatusRelayExportableSettings { Groups = new[] { new RemoteStatusRelayExportableSettingGroup { Key = "g", Label = "G", Settings = new[] { new RemoteStatusRelayExportableSetting { Key = "k", Label = "K" } } } } },
                        LicenseInfo = new RemoteStatusRelayLicenseInfo { Status = "ok", LastSeenServerUTC = Updated },
                        V2 = new RemoteStatusRelayStatusResultV2 { UTCOffsetInMinutes = -300 }
                    }
                },
                new RemoteStatusRelayExportSettingsRequest { RequestID = Guid.NewGuid(), QualifiedKeys = new[] { "a.b", "c" }, IncludeLicenseKey = true },
                new RemoteStatusRelayExportSettingsResponse { ResponseToRequestID = Guid.NewGuid(), File = new byte[] { 0, 1, 255 } },
                new RemoteStatusRelayBanInfoRequest { RequestID = Guid.NewGuid() },
                new RemoteStatusRelayBanInfoResponse { ResponseToRequestID = Guid.NewGuid(), BanInfoWrapper = banInfo },
                new RemoteStatusRelayEnableFullStatusRequest { RequestID = Guid.NewGuid(), Enable = true },
                new RemoteStatusRelaySectionUpdate { Section = new RemoteStatusRelayLocaleSectionWrapper { LastUpdatedUtc = Updated, EntityTag = 7, UTCOffsetInMinutes = 60, TZTimeZoneID = "Europe/Berlin" } },
                new RemoteStatusRelayBanForgiveRequest { RequestID = Guid.NewGuid(), IPAddress = new RemoteStatusRelayIPSingle { IPRange = new IPSingle(IPAddress.Parse("10.1.2.3")) } },
            };

            // Each message is packed in its own frame and compared on its own, so a failure points
            // to one type.
            foreach (var message in messages)
                AssertSameValues(message, RoundTrip(message));

            // The sectioned status is the known type left, covered by the next test.
            var knownTypes = typeof(RemoteStatusRelayMessage).GetCustomAttributes<MessagePackKnownTypeAttribute>().Select(k => k.BindingType);
            // Every type listed in the base class's MessagePackKnownType attributes must appear in
            // the array, apart from the sectioned status. A known type that is added there but not
            // here makes this assert fail.
            Assert.Equal(new[] { typeof(RemoteStatusRelaySectionedStatusWrapper) }, knownTypes.Except(messages.Select(m => m.GetType())));
        }

        [Fact]
        public void SectionedStatus_RoundTrips_IPv6AddressBanRangesAndNullFeatures()
        {
            // Fills every section except LocaleSection, so the copy also shows how an unset
            // section comes back.
            var status = new RemoteStatusRelaySectionedStatusWrapper
            {
                BasicSection = new RemoteStatusRelayBasicSectionWrapper
                {
                    LastUpdatedUtc = Updated, EntityTag = 1, ServiceName = "svc", MachineArchitecture = RemoteStatusRelayMachineArchitecture.ARM64,
                    // The IPv4 address in the IPv6 wrapper packs as a 4-byte array that its reader leaves unread.
                    IPAddresses = new RemoteStatusRelayIPAddress[]
                    {
                        RemoteStatusRelayIPAddress.Make(IPAddress.Parse("2001:db8::1")),
                        new RemoteStatusRelayIPv6Address { IPAddress = IPAddress.Parse("10.9.9.9") },
                        RemoteStatusRelayIPAddress.Make(IPAddress.Parse("10.0.0.5")),
                    },
                    AdditionalSupportedFeatures = null
                },
                LicenseSection = new RemoteStatusRelayLicenseSectionWrapper { LastUpdatedUtc = Updated, EntityTag = 2, LicenseInfo = new RemoteStatusRelayLicenseInfo { Status = "ok", TokenExpiresUTC = Updated } },
                BanSection = new RemoteStatusRelayBanSectionWrapper
                {
                    LastUpdatedUtc = Updated, EntityTag = 3, Count = 2,
                    BanInfo = new RemoteStatusRelayBanInfo
                    {
                        Providers = new[] { "rdp" }, Rules = new[] { "r" }, InfoKeys = new string[0],
                        Bans = new[]
                        {
                            new RemoteStatusRelayBanInstruction
                            {
                                // The two bans use different range kinds, a single address and a
                                // span, so the wrapper type the reader picks is checked for each
                                // kind.
                                EndDateUTC = Updated, FromBlacklist = true, SupportsForgivingBlock = true,
                                ProviderConditions = new[] { new RemoteStatusRelayBanInstructionProviderCondition { Provider = 0, Rule = 1, CountryCodeIfCountryBlock = "DE" } },
                                FilteredIPRange = RemoteStatusRelayIPRange.Make(new IPSingle(IPAddress.Parse("10.0.0.7")))
                            },
                            new RemoteStatusRelayBanInstruction { EndDateUTC = Updated, FilteredIPRange = RemoteStatusRelayIPRange.Make(new IPSpan(IPAddress.Parse("10.0.0.1"), IPAddress.Parse("10.0.0.9"))) }
                        }
                    }
                },
                ProvidersSection = new RemoteStatusRelayProvidersSectionWrapper { LastUpdatedUtc = Updated, Count = 1, ProvidersInfo = new[] { new RemoteStatusRelayProviderInfo { ProviderName = "rdp", FriendlyName = "RDP", IsSystemProvided = true } } }
            };

            var copy = RoundTrip(status);

            var basic = copy.BasicSection;
            // The IPv6 address and the IPv4 address built through Make read back unchanged. The
            // IPv4 address forced into the IPv6 wrapper reads back as null.
            Assert.Equal(new object[] { IPAddress.Parse("2001:db8::1"), null, IPAddress.Parse("10.0.0.5") }, basic.IPAddresses.Select(a => a.GetIPAddress()));
            // The entry that reads back as null still keeps its IPv6 wrapper type.
            Assert.IsType<RemoteStatusRelayIPv6Address>(basic.IPAddresses[1]);
            Assert.Equal(RemoteStatusRelayMachineArchitecture.ARM64, basic.MachineArchitecture);
            // A null feature list must stay null rather than turn into an empty one.
            Assert.Null(basic.AdditionalSupportedFeatures);
            // LocaleSection was never set, so it must unpack as null.
            Assert.Null(copy.LocaleSection);
            // A single range prints as one address and a span prints as two addresses joined by a
            // dash.
            Assert.Equal(new[] { "10.0.0.7", "10.0.0.1-10.0.0.9" }, copy.BanSection.BanInfo.Bans.Select(b => b.FilteredIPRange.IPRange.ToString()));
            Assert.IsType<RemoteStatusRelayIPSpan>(copy.BanSection.BanInfo.Bans[1].FilteredIPRange);
            // The basic section is left out of this value comparison, since its second address no
            // longer matches the original.
            AssertSameValues(new object[] { status.LicenseSection, status.BanSection, status.ProvidersSection }, new object[] { copy.LicenseSection, copy.BanSection, copy.ProvidersSection });
        }

        [Fact]
        public void PollMessagesResult_RoundTripsEachRelayedDataKind()
        {
            // One tallies array serves both flow messages, and the comparison looks only at
            // values, so the sharing does not matter.
            var tallies = new[] { new TargetTypeTally { TargetType = "a", Count = 2 } };
            var result = new PollMessagesResult
            {
                Messages = new[]
                {
                    new RelayedMessage(new FlowMessageConnectedData { NodeIDs = new[] { Guid.NewGuid(), Guid.NewGuid() }, TargetTypeTallies = tallies }),
                    new RelayedMessage(new FlowMessageDisconnectedData { NodeIDs = new[] { Guid.NewGuid() }, TargetTypeTallies = tallies }),
                    new RelayedMessage(new RelayedMessageData { Data = new byte[] { 9, 8, 7 } }),
                }
            };
            // Here the result itself is the packed root, with no frame around it as in RoundTrip.
            var serializer = MessagePackSerializer.Get<PollMessagesResult>();

            var copy = serializer.UnpackSingleObject(serializer.PackSingleObject(result));

            // The Data runtime types are checked first, so a kind that comes back as another kind
            // is reported before the broader JSON comparison.
            Assert.Equal(result.Messages.Select(m => m.Data.GetType()), copy.Messages.Select(m => m.Data.GetType()));
            AssertSameValues(result, copy);
        }
    }
}
