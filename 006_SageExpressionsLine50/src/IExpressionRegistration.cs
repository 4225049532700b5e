/*
 * A COM-visible contract exposing one Register call that returns a bool.
 */
using System;
using System.Runtime.InteropServices;

namespace Sage.Expressions.Line50
{
    [ Guid( "5BAB6A12-7939-337F-AD5A-310E3BAA3ADA" )]
    [ ComVisible(true)]
public interface IExpressionRegistration
{
    bool Register();
}
}
