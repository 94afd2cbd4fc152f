using Hearthfolk;
using Xunit;

public class ConfigTests : WorldTest
{
    [Fact]
    public void RecruitmentCostReadsTheMultiplierList()
    {
        // Defaults: 10 coins times 1, 5, 10, 30, 70, 100, the last repeating.
        Assert.Equal(10, HfConfig.RecruitmentCost(0));
        Assert.Equal(50, HfConfig.RecruitmentCost(1));
        Assert.Equal(1000, HfConfig.RecruitmentCost(9));
        var multipliers = HfConfig.RecruitCostMultipliers.Value;
        try
        {
            // Commas, semicolons and spaces separate; empty, negative and non-numeric entries are skipped.
            HfConfig.RecruitCostMultipliers.Value = "2;; x -3 4 ,0";
            Assert.Equal(20, HfConfig.RecruitmentCost(0));
            Assert.Equal(40, HfConfig.RecruitmentCost(1));
            Assert.Equal(0, HfConfig.RecruitmentCost(2));
            Assert.Equal(0, HfConfig.RecruitmentCost(7));

            // Nothing usable gives a flat cost; a product past int range stops at int.MaxValue.
            HfConfig.RecruitCostMultipliers.Value = "none";
            Assert.Equal(10, HfConfig.RecruitmentCost(3));
            HfConfig.RecruitCostMultipliers.Value = "2000000000";
            Assert.Equal(int.MaxValue, HfConfig.RecruitmentCost(0));
        }
        finally
        {
            HfConfig.RecruitCostMultipliers.Value = multipliers;
        }
    }
}
