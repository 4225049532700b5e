/*
 * Registers this assembly with the expression library registry and supplies the functions it
 * exposes to expressions. Register clears stale entries for the same library file before adding
 * this assembly's own location, and it always reports success. ForeignCurrency converts between
 * base and foreign amounts. Period reads company and nominal ledger fields from the expression
 * environment to turn period numbers into dates and sums. Rounder snaps values to a multiple.
 * Prices combines these: CalculatePrice converts cost and sales to the foreign currency,
 * GetPriceUnrounded applies the pricing method, and GetPrice rounds with either Math.Round or a
 * Rounder built by CreateRounder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Sage.Expressions;

namespace Sage.Expressions.Line50
{
    [Guid("37F09A49-750F-42B6-94D1-7002AFF9AE05")]
    [ComVisible(true)]
    public class Registration : IExpressionRegistration
    {
        [ComVisible(true)]
        public bool Register()
        {
            ExpressionLibraryRegistry registry = ExpressionLibraryRegistry.Current;

            System.Collections.Generic.ICollection<RegisteredExpressionLibrary> libraries = registry.Registered;
            bool bRegistered = false;
            
            // Filenames are collected first and unregistered after the loop, so the registry is
            // not changed while its Registered collection is being enumerated.
            List<string> ilibsToUnregister = new List<string>();

            //	Unregister any previously registered copies of the current library
            //	Or known previously named versions of the current library.
            foreach ( RegisteredExpressionLibrary package in libraries )
            {
                // An entry with no Type is removed. An entry with this library's file name that
                // belongs to another assembly is removed as a stale copy. An entry from this very
                // assembly only marks the library as already registered, so it is not added twice.
                if ( package.Type == null )
                    ilibsToUnregister.Add ( package.Filename );
                else if ( ( Path.GetFileName ( package.Filename ).CompareTo ( "Sage.Expressions.Line50.dll" ) == 0 ) && package.Type.Assembly != typeof(Registration).Assembly)
                    ilibsToUnregister.Add ( package.Filename );
                else if ( package.Type.Assembly == typeof(Registration).Assembly )
                        bRegistered = true;
            }

            foreach (string filename in ilibsToUnregister)
            {
                registry.Unregister ( filename );
            }

            //	Attempt to register the assembly. If it's already registered, nothing happens
            if ( !bRegistered )
                registry.Register ( typeof(Registration).Assembly.Location );

            // Returns true whether or not anything was unregistered or registered.
            return true;
        }
    }

    /// <summary>
    /// Rates below 0.0000005, including zero and negative rates, are treated as 1, so ForeignToBase
    /// never divides by zero and a missing rate leaves amounts unchanged.
    /// </summary>
    [ FunctionLibrary ( FunctionLibraryOptions.IsSystemLibrary )]
    [ComVisible(false)]
    public class ForeignCurrency
    {
        /// <summary>
        /// Multiplies by the rate: a rate of 1.2 and a base value of 100 give 120.
        /// </summary>
        public static double BaseToForeign ( double Rate, double BaseValue )
        {
            if ( Rate < 0.0000005 )
               Rate = 1;

		    return BaseValue * Rate;
        }
        /// <summary>
        /// Divides by the rate, the inverse of BaseToForeign: a rate of 1.2 and a foreign value of
        /// 120 give 100.
        /// </summary>
        public static double ForeignToBase ( double Rate, double ForeignValue )
        {
            if ( Rate < 0.0000005 )
                Rate = 1;

		    return ForeignValue / Rate;
        }
    }
    [ FunctionLibrary ( FunctionLibraryOptions.IsSystemLibrary )]
    [ComVisible(false)]
    public class Period
    {
        /// <summary>
        /// Builds the first day of the financial year from the company year and start month fields,
        /// then moves forward Period - 1 months. For example, year 2023, start month 4 and Period 3
        /// give 1 June 2023, and Period 12 crosses into 1 March 2024. Periods outside 1 to 12
        /// throw.
        /// </summary>
        [ RequiredField ( "COMPANY.FINANCIAL_YEAR" ), RequiredField ( "COMPANY.START_MONTH" ) ]
        public DateTime DateFromPeriod ( IExpressionEnvironment env, int Period )
        {
            DateTime DateFrom = new DateTime ( Convert.ToInt32 ( env.Fields[ "COMPANY.FINANCIAL_YEAR" ].Value ), Convert.ToInt32 ( env.Fields[ "COMPANY.START_MONTH"].Value ), 1 );

            if ( ( Period > 0 ) && ( Period < 13 ) )
            {
                DateFrom = DateFrom.AddMonths ( (Period - 1 ) );
                
                return DateFrom;
            }
            else
            {
                throw new ArgumentOutOfRangeException ( "Period must be between 1 and 12" );
            }
        }

        /// <summary>
        /// Takes the year from the caller instead of the company field. With MonthEnd set, the date
        /// moves to the last day of that month by adding a month and stepping back one day, so
        /// start month 4, Period 11 and Year 2023 give 29 February 2024. Periods 0 and 13 return
        /// the fixed dates 1 January 1980 and 31 December 2099.
        /// </summary>
        [ RequiredField ( "COMPANY.START_MONTH" ) ]
        public DateTime DateFromPeriod ( IExpressionEnvironment env, int Period, int Year, bool MonthEnd )
        {
            DateTime DateFrom = new DateTime ( Year, Convert.ToInt32 ( env.Fields[ "COMPANY.START_MONTH"].Value ), 1 );

            if ( ( Period > 0 ) && ( Period < 13 ) )
            {
                DateFrom = DateFrom.AddMonths ( (Period - 1 ) );
                
                if ( MonthEnd == true )
                {
                    DateFrom = DateFrom.AddMonths ( 1 );
                    DateFrom = DateFrom.AddDays(-1);
                }
                
                return DateFrom;
            }
            else if ( Period == 0 )
            {
                return new DateTime ( 1980, 1, 1 );
            }
            else if ( Period == 13 )
            {
                return new DateTime ( 2099, 12, 31 );
            }
            else
            {
                throw new ArgumentOutOfRangeException ( "Period must be between 0 and 13" );
            }
        }

        /// <summary>
        /// Always returns the first day of the period, never the month end.
        /// </summary>
        [ RequiredField ( "COMPANY.START_MONTH" ) ]
        public DateTime DateFromPeriod ( IExpressionEnvironment env, int Period, int Year )
        {
            return DateFromPeriod ( env, Period, Year, false );
        }

        /// <summary>
        /// Sums the fields named Prefix plus a period number, from From to To inclusive. From 0 and
        /// To 13 stand for the brought-forward and future buckets. For prefixes without
        /// PRIOR_YR_MTH or BUDGET_MTH they add the _BF or _FUTURE field; for those two prefixes
        /// they add nothing. Either way the bound then narrows to 1 or 12. For example,
        /// 'NOMINAL_LEDGER.BALANCE_MTH' with 0 and 13 adds BALANCE_BF, BALANCE_MTH1 to
        /// BALANCE_MTH12 and BALANCE_FUTURE.
        /// </summary>
        [ NumericalSchemaDetails(2)]
        [ RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH8" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH8" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH10" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH11" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH12" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_FUTURE" )]
        [ RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH1" ), RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH2" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH3" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH4" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH5" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH6" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH7" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH8" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH9" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH10" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH11" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH12" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH9" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH2" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH3" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH4" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH5" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH6" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH7" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH1" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH9" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH10" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH11" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH12" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_BF" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH1" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH2" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH3" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH4" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH5" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH6" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH7" )  ]

        // prefixes will be 'BALANCE_MTH', 'BALANCE_BF, 'BALANCE_FUTURE', 'BUDGET_MTH' 'PRIOR_YR_MTH' if we want them all
        public double PeriodAggregate ( IExpressionEnvironment env, string Prefix, int From, int To )
        {
		    double dfResult = 0;
    		
		    if ( From == 0 )
		    {
			    string fieldName = "";

                if ( !Prefix.Contains ( "PRIOR_YR_MTH" ) && !Prefix.Contains ( "BUDGET_MTH" ) )
                {
				    if ( Prefix.EndsWith ( "_MTH" ) == true )
				    {
					    fieldName = Prefix; 
					    // Replace changes every '_MTH' in the prefix, so
					    // 'NOMINAL_LEDGER.BALANCE_MTH' becomes 'NOMINAL_LEDGER.BALANCE_BF'.
					    fieldName = fieldName.Replace ( "_MTH", "_BF" ); 
				    }
				    else
				    {
					    // A prefix without the _MTH ending just gets the suffix appended, as in
					    // 'NOMINAL_LEDGER.BALANCE' plus '_BF'.
					    fieldName = Prefix + "_BF"; 
				    }

                    dfResult += Convert.ToDouble ( env.Fields[ fieldName].Value );
                }
			    From++;
		    }

		    if ( To == 13 )
		    {
			    string fieldName = "";
				
                if ( !Prefix.Contains ( "PRIOR_YR_MTH" ) && !Prefix.Contains ( "BUDGET_MTH" ) )
                {
				    if ( Prefix.EndsWith ( "_MTH" ) == true )
				    {
					    fieldName = Prefix; 
					    fieldName = fieldName.Replace ( "_MTH", "_FUTURE" ); 
				    }
				    else
				    {
					    fieldName = Prefix + "_FUTURE"; 
				    }

                    dfResult += Convert.ToDouble ( env.Fields[ fieldName].Value );
                }
			    To--;
		    }
    	
            // If From exceeds To after the adjustments, the loop adds nothing and only any bucket
            // values are returned.
            for (int iPeriodID = From; iPeriodID <= To; iPeriodID++)
            {
			    String periodID = Prefix + iPeriodID.ToString ();
			    dfResult += Convert.ToDouble ( env.Fields[ periodID].Value );
            }

            return dfResult ;
        }

        /// <summary>
        /// Reads the one field named Prefix plus PeriodID and converts its value to double; for
        /// example, 'NOMINAL_LEDGER.BUDGET_MTH' with 4 reads BUDGET_MTH4.
        /// </summary>
        [ NumericalSchemaDetails(2)]
        [ RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH9" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH10" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH11" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH12" )]
        [ RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH1" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH2" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH3" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH4" ), RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH1" ), RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH6" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH7" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH8" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH9" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH10" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH11" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH12" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH2" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH3" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH4" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH5" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH6" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH7" ),RequiredField ( "NOMINAL_LEDGER.BUDGET_MTH5" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH8" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH9" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH10" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH11" ),RequiredField ( "NOMINAL_LEDGER.PRIOR_YR_MTH12" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH1" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH2" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH3" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH4" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH5" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH6" ), RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH7" ),RequiredField ( "NOMINAL_LEDGER.BALANCE_MTH8" )]

        public double PeriodValue ( IExpressionEnvironment env, string Prefix, int PeriodID )
        {
            String periodID = Prefix + PeriodID.ToString ();
                
            double dfResult = Convert.ToDouble ( env.Fields[ periodID].Value );

            return dfResult;
        }
    }
    /// <summary>
    /// Snaps a value to a multiple of _multipleOf in the chosen direction, then adds _adjustment.
    /// </summary>
    [ FunctionLibrary ( FunctionLibraryOptions.IsSystemLibrary )]
    [ComVisible(false)]
    public class Rounder
    {
        [ ComVisible (false) ]
        public enum eMethod
        {
            DecimalPlaces,
            MultipleOf
        };

        [ ComVisible (false) ]
        public enum eDirection
        {
            Up,
            Nearest,
            Down
        };
    
        /// <summary>
        /// Up is only the default for a Rounder made with new; CreateRounder always overwrites it.
        /// </summary>
        private eDirection _direction = eDirection.Up;
        private double _multipleOf;
        private double _adjustment;

        /// <summary>
        /// direction is cast straight to eDirection: 0 is Up, 1 is Nearest and 2 is Down. Any other
        /// number reaches the default branch of Round and behaves as Down.
        /// </summary>
        public static Rounder CreateRounder( int method, int direction, double multipleOf, double adjustment )
        {
            Rounder rounder = new Rounder();

            rounder._direction = (eDirection) direction;
            rounder._multipleOf = multipleOf;
            rounder._adjustment = adjustment;
            
            return rounder;
        }

        public double Round(double dfValue)
        {
            // Zero, negative or vanishingly small multiples return the value untouched, without
            // the adjustment, which also avoids dividing by zero.
            if (_multipleOf <= 5e-323)
                return dfValue;

            // Converting a double to decimal keeps at most 15 significant digits, so a quotient
            // such as 22.999999999999996 becomes 23 before Ceiling or Floor. NaN or values beyond
            // the decimal range make Convert.ToDecimal throw OverflowException.
            decimal iTempTotal = Convert.ToDecimal(dfValue / _multipleOf);

            switch (_direction)
            {
                case eDirection.Up:
                    // Example: value 12.34, multiple 0.5 and adjustment 0 give a quotient of
                    // 24.68, which Ceiling raises to 25, for a result of 12.5.
                    return _adjustment + _multipleOf * Convert.ToDouble(Math.Ceiling(iTempTotal));
                case eDirection.Nearest:
                    // Adding 0.5 (5 with scale 1) before Floor rounds halves upward: 24.68 becomes
                    // 25 and gives 12.5, and 24.5 also becomes 25.
                    return _adjustment + _multipleOf * Convert.ToDouble(Math.Floor(iTempTotal + new Decimal(5, 0, 0, false, 1)));
                default:
                    // Covers Down and any unrecognised direction: 24.68 becomes 24 and gives 12.0.
                    // Floor moves negative quotients away from zero, so -24.68 becomes -25.
                    return _adjustment + _multipleOf * Convert.ToDouble(Math.Floor(iTempTotal));
            }
        }
    }

    [ FunctionLibrary ( FunctionLibraryOptions.IsSystemLibrary )]
    [ComVisible(false)]
    public class Prices
    {
        /// <summary>
        /// The members run from 0 to 7 and match the iType integers that GetPrice casts. PL_MAX has
        /// no case in GetPriceUnrounded and falls through to Value.
        /// </summary>
        [ ComVisible (false) ]
        public enum PricingMethod
        {
            PL_FIXED,
            PL_STANDARD,
            PL_DECPERCENT,
            PL_DECVALUE,
            PL_MARKUPCOST,
            PL_MARKUPVALUE,
            PL_MARKUPSALES,
            PL_MAX
        }

        /// <summary>
        /// Type 0 (PL_FIXED) is rounded to iDP places with Math.Round, which rounds midpoints to
        /// even by default. Every other type goes through rounder, which must then be non-null.
        /// </summary>
        [ ComVisible (false) ]
        private double GetPrice ( int iType, double value, double Cost, double Sales, int iDP, Rounder rounder )
        {
            if ( iType == 0 )
				return Math.Round ( GetPriceUnrounded ( (PricingMethod) iType, value, Cost, Sales, iDP ), iDP );
    		
			return rounder.Round ( GetPriceUnrounded ( (PricingMethod) iType, value, Cost, Sales, iDP ) );
        }

        /// <summary>
        /// Examples with Sales 50, Cost 30 and Value 10: PL_DECPERCENT gives 45, PL_DECVALUE gives
        /// 40, PL_MARKUPCOST gives 33, PL_MARKUPVALUE gives 40 and PL_MARKUPSALES gives 55.
        /// </summary>
        [ ComVisible (false) ]
        private double GetPriceUnrounded ( PricingMethod iType, double Value, double Cost, double Sales, int DP )
        {
            switch ( iType )
            {
			    case PricingMethod.PL_FIXED:
				    return Value;
                        
			    case PricingMethod.PL_STANDARD:
				    return Sales;
                        
			    case PricingMethod.PL_DECPERCENT:
				    return Sales * (1.0 - (Value / 100.0));
                        
			    case PricingMethod.PL_DECVALUE:
				    double Difference = Sales - Value;
				    
                    // A fixed reduction is clamped at zero, so Sales 50 and Value 60 give 0.
                    if ( Difference < 0 )
					    Difference = 0;
				    return Difference;

			    case PricingMethod.PL_MARKUPCOST:
				    return Cost * (1.0 + ( Value / 100.0));

			    case PricingMethod.PL_MARKUPVALUE:
				    return Cost + Value;
                case PricingMethod.PL_MARKUPSALES:
                    return Sales * ( 1.0 + ( Value / 100.0 ) );
            }
			
			// Types without a case, including PL_MAX and out-of-range integers, return Value
			// unchanged.
			return Value;
        }
		
        public double CalculateCustomerListPrice (
			int iType, 
			double value, 
			double ExchangeRate,
			double PurchasePrice, 
			double SalesPrice, 
			bool bHasStaticPrices, 
			double StaticPrice,
			int iDP,
			bool ConvertCurrency,
			Rounder rounder )
        {
            // The rate is clamped here as well as in CalculatePrice, because it is used again
            // below for the optional conversion.
            if ( ExchangeRate < 0.0000005 )
                ExchangeRate = 1;
            
			double ListPrice = CalculatePrice ( iType, value, ExchangeRate, PurchasePrice, SalesPrice, bHasStaticPrices, StaticPrice, iDP, rounder );

            // When ConvertCurrency is set, the price from CalculatePrice goes through
            // BaseToForeign again with the same rate and is rounded to iDP places. Otherwise it is
            // returned exactly as CalculatePrice produced it.
            if ( ConvertCurrency )
                return Math.Round ( ForeignCurrency.BaseToForeign ( ExchangeRate, ListPrice ), iDP );
            else
                return ListPrice;
        }

        public double CalculatePrice (	int iType, double dfValue, double dfExchangeRate,
										double dfPurchasePrice, double dfSalesPrice, bool bHasStaticPrices,
										double StaticPrice, int iDP,
										Rounder rounder )
        {
            if ( dfExchangeRate < 0.0000005 )
                dfExchangeRate = 1;
            
			// Cost and sales are converted with the exchange rate and rounded to iDP places before
			// the pricing method runs. Percentages therefore apply to the converted, rounded
			// figures.
			if ( bHasStaticPrices == false )
			{
				return GetPrice ( 
					iType, 
					dfValue, 
					Math.Round ( ForeignCurrency.BaseToForeign ( dfExchangeRate, dfPurchasePrice ), iDP ), 
					Math.Round ( ForeignCurrency.BaseToForeign ( dfExchangeRate, dfSalesPrice ), iDP ), 
					iDP, 
					rounder );	
			}
			
			// With static prices, StaticPrice is returned as given, ignoring iType, the exchange
			// rate and the rounder.
			return StaticPrice;
        }
    }
}
