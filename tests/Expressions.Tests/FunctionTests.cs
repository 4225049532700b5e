/*
 * Checks the expression functions for currency conversion, financial periods, rounding and
 * pricing, and that registering their assembly records each of them once. Env is a dictionary that
 * serves as expression environment, field collection and field at the same time. Looking a name up
 * through Fields returns a new Env holding that entry as its Value, so each test sets up its data
 * simply as dictionary entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sage.Expressions;
using Sage.Expressions.Line50;
using Xunit;

public class FunctionTests
{
    class Env : Dictionary<string, object>, IExpressionEnvironment, IExpressionFields, IExpressionField
    {
        object _value;
        public IExpressionFields Fields => this;
        /// <summary>
        /// A missing name throws KeyNotFoundException from the dictionary indexer, so every field a
        /// function reads must be set.
        /// </summary>
        IExpressionField IExpressionFields.this[string name] => new Env { _value = this[name] };
        public object Value => _value;
    }

    /// <summary>
    /// Financial year 2024 starting in month 4, so period 1 is April and period 3 is June 2024.
    /// </summary>
    static Env Company() => new Env { ["COMPANY.FINANCIAL_YEAR"] = 2024, ["COMPANY.START_MONTH"] = 4 };

    [Fact]
    public void ForeignCurrency_ConvertsByRate_NoRateAsOne()
    {
        // Base to foreign multiplies by the rate and foreign to base divides: 100 * 1.25 = 125 and
        // 100 / 1.25 = 80. A rate of 0 leaves 100 unchanged.
        Assert.Equal(125, ForeignCurrency.BaseToForeign(1.25, 100));
        Assert.Equal(80, ForeignCurrency.ForeignToBase(1.25, 100));
        Assert.Equal(100, ForeignCurrency.BaseToForeign(0, 100));
    }

    [Fact]
    public void DateFromPeriod_OfFinancialYear_RejectsPeriod13()
    {
        // Periods count from the start month, so period 3 of the 2024 year is 1 June 2024. Period
        // 13 has no month and throws.
        Assert.Equal(new DateTime(2024, 6, 1), new Period().DateFromPeriod(Company(), 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Period().DateFromPeriod(Company(), 13));
    }

    [Fact]
    public void DateFromPeriod_OfYear_MonthEndAndOpenEnds()
    {
        Period period = new Period();
        // Passing a year picks that financial year: period 2 of 2023 is May 2023, and true asks
        // for its last day, the 31st. Period 12 is the first of March in the following calendar
        // year. Periods 0 and 13 map to fixed open bounds, and 14 throws.
        Assert.Equal(new DateTime(2023, 5, 31), period.DateFromPeriod(Company(), 2, 2023, true));
        Assert.Equal(new DateTime(2024, 3, 1), period.DateFromPeriod(Company(), 12, 2023));
        Assert.Equal(new DateTime(1980, 1, 1), period.DateFromPeriod(Company(), 0, 2023));
        Assert.Equal(new DateTime(2099, 12, 31), period.DateFromPeriod(Company(), 13, 2023));
        Assert.Throws<ArgumentOutOfRangeException>(() => period.DateFromPeriod(Company(), 14, 2023));
    }

    [Fact]
    public void PeriodAggregate_AddsBroughtForwardAndFuture_NotForBudget()
    {
        Env env = new Env { ["NL.BALANCE_BF"] = 1000, ["NL.BALANCE_FUTURE"] = 100, ["NL.BUDGET_MTH12"] = 7 };
        for (int i = 1; i <= 12; i++)
            env["NL.BALANCE_MTH" + i] = i;
        // The range 0 to 13 adds brought forward, the twelve months and future: 1000 + (1 + 2 +
        // ... + 12 = 78) + 100 = 1178. The range 0 to 0 is the brought forward 1000 alone.
        Assert.Equal(1178, new Period().PeriodAggregate(env, "NL.BALANCE_MTH", 0, 13));
        Assert.Equal(1000, new Period().PeriodAggregate(env, "NL.BALANCE", 0, 0));
        // Budget columns get no brought forward or future amounts, so 12 to 13 gives only month
        // 12, which is 7.
        Assert.Equal(7, new Period().PeriodAggregate(env, "NL.BUDGET_MTH", 12, 13));
        Assert.Equal(5, new Period().PeriodValue(env, "NL.BALANCE_MTH", 5));
    }

    [Fact]
    public void Rounder_RoundsToMultipleInItsDirection()
    {
        // As the expected values show, direction 0 goes up to the next 0.05 (1.21 becomes 1.25).
        // Direction 1 goes to the nearest multiple with halves going up (1.22 becomes 1.2, 1.225
        // becomes 1.25). Direction 2 goes down to the multiple and then adds the last argument
        // (1.9 becomes 1, then 0.99). A multiple of 0 leaves the value as it is. Results are
        // compared to 9 decimal places because they are doubles.
        Assert.Equal(1.25, Rounder.CreateRounder(1, 0, 0.05, 0).Round(1.21), 9);
        Assert.Equal(1.2, Rounder.CreateRounder(1, 1, 0.05, 0).Round(1.22), 9);
        Assert.Equal(1.25, Rounder.CreateRounder(1, 1, 0.05, 0).Round(1.225), 9);
        Assert.Equal(0.99, Rounder.CreateRounder(1, 2, 1, -0.01).Round(1.9), 9);
        Assert.Equal(1.234, Rounder.CreateRounder(1, 0, 0, 0).Round(1.234));
    }

    [Fact]
    public void Prices_ListPriceByMethod_StaticPriceAndCurrency()
    {
        Prices prices = new Prices();
        // mark-up on cost in foreign currency (20 * 1.5 = 30, +10% = 33), rounded up to 0.05
        Assert.Equal(33, prices.CalculatePrice(4, 10, 1.5, 20, 30, false, 0, 2, Rounder.CreateRounder(1, 0, 0.05, 0)));
        Assert.Equal(0, prices.CalculatePrice(3, 50, 1, 20, 30, false, 0, 2, Rounder.CreateRounder(1, 0, 0, 0)));
        // With the static price flag set, the static price 7 comes back as it is, with no rounder.
        Assert.Equal(7, prices.CalculatePrice(1, 0, 1, 20, 30, true, 7, 2, null));
        Assert.Equal(8, prices.CalculateCustomerListPrice(0, 4.004, 2, 0, 0, false, 0, 2, true, null));
    }
}

public class RegistrationTests
{
    [Fact]
    public void Register_DropsStaleEntry_RegistersOnce()
    {
        // The registry is process-wide. A path that does not exist is registered first, so the
        // test can see Register drop an entry whose file is gone.
        ExpressionLibraryRegistry registry = ExpressionLibraryRegistry.Current;
        string own = typeof(Registration).Assembly.Location;
        registry.Register("/nonexistent/Old.Expressions.dll");
        try
        {
            Assert.True(new Registration().Register());
            // Registering twice must not add duplicates: with the stale entry dropped, the
            // registry holds exactly the four types of this assembly.
            Assert.True(new Registration().Register());
            RegisteredExpressionLibrary[] registered = registry.Registered.ToArray();
            Assert.DoesNotContain(registered, l => l.Type == null);
            Assert.Equal(new[] { "ForeignCurrency", "Period", "Prices", "Rounder" }, registered.Where(l => l.Filename == own).Select(l => l.Type.Name).OrderBy(n => n));
            Assert.Equal(4, registered.Length);
        }
        finally
        {
            // Removes this assembly's entries even when an assertion fails, so later tests do not
            // see them.
            registry.Unregister(own);
        }
    }
}
