using System;
using System.Collections.Generic;
using RalveLin;
using Sentinel;
using Xunit;

namespace Tests.LicenceStarter
{
    public class HASPHelperTests
    {
        [Fact]
        public void EveryRuntimeCallIsLoggedAndRefusedWithTheRuntimesReason()
        {
            var log = new List<string>();
            var helper = new HASPHelper(log.Add);
            var calls = new Action[]
            {
                () => helper.GetApiVersion(),
                () => helper.GetExpireTime(HASPHelper.Features.CanMOBILEEngineerRun),
                () => helper.TestFeature(HASPHelper.Features.High),
                () => helper.UpdateV2C("<v2c/>"),
                () => helper.GetC2V(),
                // As DTrace calls it: without a log action.
                () => new HASPHelper().TestFeature(HASPHelper.Features.High),
            };

            foreach (var call in calls)
                Assert.Equal(LicenceRuntime.GetReason(RuntimeStatus.NoRuntime), Assert.Throws<HASPException>(call).Message);
            // Minus one because the last call uses a helper built without a log action, so only
            // the five calls through the helper built with log.Add add entries.
            Assert.Equal(calls.Length - 1, log.Count);
        }
    }
}
