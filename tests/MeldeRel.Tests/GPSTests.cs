/*
 * Checks that CSerialGPS fails to open a serial port that does not exist, still closes, and ends
 * in the Stop state.
 */
using System.Collections.Generic;
using MeldeRel.GPS;
using Xunit;

namespace MeldeRel.Tests
{
    public class GPSTests
    {
        [Fact]
        public void APortThatDoesNotExistReportsFailAndCloseReportsStop()
        {
            var gps = new CSerialGPS();
            var states = new List<CSerialGPS.States>();
            // Records every state OnChange reports, so their order can be checked.
            gps.OnChange += data => states.Add(data.State);

            Assert.False(gps.Open("COM250"));
            Assert.True(gps.Close());

            Assert.Equal(new List<CSerialGPS.States> { CSerialGPS.States.Fail, CSerialGPS.States.Stop }, states);
            Assert.Equal(CSerialGPS.States.Stop, gps.Data.State);
        }
    }
}
