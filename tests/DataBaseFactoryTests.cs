/*
 * Pins the static helpers of DataBaseFactory. ParseMessage splits a "code#message" text into its
 * number and its text. The ParseToValidDataBy helpers turn a database value into a .NET value and
 * give a default for DBNull.
 */
using System;
using VALBEZA.Data.Common;
using Xunit;

public class DataBaseFactoryTests
{
    [Fact]
    public void ParseMessageSplitsCodeAndMessage()
    {
        int code = 0;
        string message = null;
        Assert.True(DataBaseFactory.ParseMessage("12#Saved", ref code, ref message));
        Assert.Equal(12, code);
        Assert.Equal("Saved", message);
    }

    [Theory]
    [InlineData("")]
    [InlineData("Saved")]
    [InlineData("x#Saved")]
    public void ParseMessageRejectsMalformedText(string text)
    {
        int code = 0;
        string message = null;
        // Empty text, text without '#' and a non-numeric code all return false; only the flag is
        // checked, not what code and message hold afterwards.
        Assert.False(DataBaseFactory.ParseMessage(text, ref code, ref message));
    }

    [Fact]
    public void DatabaseNullGivesDefaults()
    {
        Assert.Equal("", DataBaseFactory.ParseToValidDataByString(DBNull.Value));
        Assert.Equal(0, DataBaseFactory.ParseToValidDataByInteger(DBNull.Value));
        Assert.Equal(0d, DataBaseFactory.ParseToValidDataByDouble(DBNull.Value));
        Assert.False(DataBaseFactory.ParseToValidDataByBoolean(DBNull.Value));
        Assert.Equal(0m, DataBaseFactory.ParseToValidDataByDecimal(DBNull.Value));
        Assert.Equal(DateTime.MinValue, DataBaseFactory.ParseToValidDataByDate(DBNull.Value));
    }

    [Fact]
    public void ValuesConvertByVisualBasicRules()
    {
        Assert.Equal("12", DataBaseFactory.ParseToValidDataByString(12));
        Assert.Equal(42, DataBaseFactory.ParseToValidDataByInteger("42"));
        Assert.Equal(2.5, DataBaseFactory.ParseToValidDataByDouble("2.5"));
        Assert.Equal(3.25m, DataBaseFactory.ParseToValidDataByDecimal("3.25"));
        // A date-only text must parse to midnight of that day.
        Assert.Equal(new DateTime(2026, 12, 16), DataBaseFactory.ParseToValidDataByDate("2026-12-16"));
    }

    /// <summary>
    /// "1" and "TRUE" give true, while "yes" gives false.
    /// </summary>
    [Theory]
    [InlineData("1", true)]
    [InlineData("TRUE", true)]
    [InlineData("yes", false)]
    public void BooleanIsTrueOnlyForOneOrTrue(string text, bool expected)
    {
        Assert.Equal(expected, DataBaseFactory.ParseToValidDataByBoolean(text));
    }
}
