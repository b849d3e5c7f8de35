/*
 * Tests how sensor event strings are split into codes by sensor type and subtype, and how a sensor
 * turns newly seen codes into module events through its mappings. Parse builds an event from the
 * raw text and an address, parses it against one code table, and returns the codes found. In each
 * string the first six characters are the node, and codes follow after a space. The last test
 * checks the code tables themselves: each type and subtype has its own table, and others fall back
 * to the 44-code REDSCAN table.
 */
using System.Collections.Generic;
using Module.Interface;
using Module.Valvoro.Core;
using Xunit;

namespace Valvoro.Tests
{
    public class SensorModuleTests
    {
        static List<string> Parse(string raw, RedSensorType type = RedSensorType.RLS, RedSensorSubType sub = RedSensorSubType.REC)
        {
            var evt = new RedEvent(raw, "127.0.0.1");
            evt.ParseRedEvent(type, sub);
            return evt.Codes;
        }

        [Fact]
        public void ParseRedEvent_ReadsCodesApartAndAddsTheExtraCodeOfACombi()
        {
            Assert.Equal(new[] { "AM", "TA" }, Parse("010101 AM TA"));
            // A combi code such as A1 is listed twice, first with a trailing space for its extra
            // code and then plain. AM follows as usual.
            Assert.Equal(new[] { "A1 ", "A1", "AM" }, Parse("010101 A1 AM"));
            // Three-character codes are read whole, and trailing NUL characters give no code.
            Assert.Equal(new[] { "A11" }, Parse("010101 A11\0\0\0"));
            Assert.Equal(new[] { "CR ", "CR", "XY" }, Parse("020202 CR XY", RedSensorType.PIE, RedSensorSubType.SIP));
        }

        [Fact]
        public void ParseRedEvent_SkipsUnknownCodesTwoCharactersAtATime()
        {
            // An unknown code is skipped two characters at a time. Codes need no separating space,
            // so "QQAM" still yields AM, and a lone "Q" yields nothing.
            Assert.Equal(new[] { "TA" }, Parse("010101 CC TA"));
            Assert.Equal(new[] { "AM" }, Parse("010101 QQAM"));
            Assert.Empty(Parse("010101 Q"));
            // SO is a REDSCAN code, not a tamper sensor's.
            Assert.Equal(new[] { "TR" }, Parse("010101 SO TR", RedSensorType.PIE, RedSensorSubType.TAMP));
        }

        [Fact]
        public void RedEvent_ShorterThanTheNodeHasNoNode()
        {
            // A string shorter than the six-character node gives an empty Node.
            Assert.Equal("", new RedEvent("0101", "127.0.0.1").Node);
            Assert.Equal("010101", new RedEvent("010101 AM", "127.0.0.1").Node);
        }

        [Fact]
        public void ReceiveEvent_RaisesEnabledMappingsOfNewCodesOnly()
        {
            var sensor = new RedSensor { Type = RedSensorType.RLS, SubType = RedSensorSubType.REC, Node = "010101" };
            // Mapping sources name a code as "[Trouble code] XX". Both enabled AM mappings raise,
            // in the order they were added. The disabled TA mapping never raises.
            sensor.Mapping.Add(new RedMap { Source = "[Trouble code] AM", Destination = "Gate", Enabled = true });
            sensor.Mapping.Add(new RedMap { Source = "[Trouble code] AM", Destination = "Siren", Enabled = true });
            sensor.Mapping.Add(new RedMap { Source = "[Trouble code] TA", Destination = "Tamper", Enabled = false });
            sensor.Mapping.Add(new RedMap { Source = "[Trouble code] SO", Destination = "Soiled", Enabled = true });
            var raised = new List<ModuleEvent>();
            sensor.OnRaiseEvent += raised.Add;

            sensor.ReceiveEvent(new RedEvent("010101 AM TA", "127.0.0.1"));
            Assert.Equal(new[] { "Gate", "Siren" }, raised.ConvertAll(e => e.Event));
            Assert.Equal("Clear Set destined for Gate", raised[0].Description);

            raised.Clear();
            sensor.ReceiveEvent(new RedEvent("010101 AM TA", "127.0.0.1"));
            // The same codes a second time are not new, so nothing is raised.
            Assert.Empty(raised);

            // Only SO is new here. AM was present in the last message too, so it does not raise
            // again.
            sensor.ReceiveEvent(new RedEvent("010101 AM SO", "127.0.0.1"));
            Assert.Equal(new[] { "Soiled" }, raised.ConvertAll(e => e.Event));

            // AM left with the last message, so it is new again.
            raised.Clear();
            sensor.ReceiveEvent(new RedEvent("010101 CL", "127.0.0.1"));
            sensor.ReceiveEvent(new RedEvent("010101 AM", "127.0.0.1"));
            Assert.Equal(new[] { "Gate", "Siren" }, raised.ConvertAll(e => e.Event));
        }

        [Fact]
        public void SensorCodeLut_GivesEachTypesTableAndFallsBackToRedscan()
        {
            Assert.Equal(new[] { "ta", "tr", "TA", "TR" }, SensorCodeLut.GetAllCodes(RedSensorType.PIE, RedSensorSubType.TAMP));
            // For PIE/RBM the exact table and order are expected, including the space-suffixed
            // combi codes.
            Assert.Equal(new[] { "ta", "TA", "CL", "MO", "A1", "A2", "A1 ", "A2 ", "XY" }, SensorCodeLut.GetAllCodes(RedSensorType.PIE, RedSensorSubType.RBM));
            Assert.Contains("fa", SensorCodeLut.GetAllCodes(RedSensorType.PIE, RedSensorSubType.FD));
            Assert.Contains("FN ", SensorCodeLut.GetAllCodes(RedSensorType.PIE, RedSensorSubType.SIP));
            var redscan = SensorCodeLut.GetAllCodes(RedSensorType.RLS, RedSensorSubType.REC);
            // RLS with any subtype, and PIE with REC, all give the same 44-code table.
            Assert.Equal(44, redscan.Count);
            Assert.Equal(redscan, SensorCodeLut.GetAllCodes(RedSensorType.RLS, RedSensorSubType.SIP));
            Assert.Equal(redscan, SensorCodeLut.GetAllCodes(RedSensorType.PIE, RedSensorSubType.REC));
            // A trailing space marks the combi variant, which the human name shows as "[+ combi]"
            // before the code.
            Assert.Equal("[+ combi] B22", SensorCodeLut.GetHumanName(RedSensorType.RLS, RedSensorSubType.REC, "B22 "));
        }
    }
}
