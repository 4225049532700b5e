/*
 * Declares the enums and row structs used by queries. Sort and filter criteria pick a column and
 * an operator, and query results arrive as Backup, CheckDataResult, Company or User values.
 */
using System;

namespace teldaLix
{
  /// <summary>
  /// Columns and operators reach native code as their ordinals (Id is 0, CompanyName 1, Path 12),
  /// so inserting or reordering members changes the values sent.
  /// </summary>
  public enum ColumnName
  {
    Id,
    CompanyName,
    DateAndTime,
    BackupPath,
    Size,
    Errors,
    Warnings,
    Comments,
    User,
    PcName,
    LoginTime,
    BackupEnabled,
    Path,
    CompanyId,
    DataMode,
  }

  public enum FilterOperator
  {
    Equal,
    NotEqual,
    GreaterThan,
    LessThan,
    GreaterOrEqualThan,
    LessOrEqualTo
  }

  public struct Backup
  {
    public UInt32 Id;
    public UInt32 CompanyId;
    public string CompanyName;
    public string Time;
    public string BackupPath;
    public BackupState BackupStatus;
    public Int64 SizeBytes;
  }

  /// <summary>
  /// Built by casting the native status number, so the members must keep their order from 0
  /// NoCheckDataResult through 5 RunNoErrorsWarningsOrcomments.
  /// </summary>
  public enum BackupState
  {
    NoCheckDataResult,
    CheckDataNotRun,
    RunWithErrors,
    RunWithWarnings,
    RunWithComments,
    RunNoErrorsWarningsOrcomments
  }

  public struct CheckDataResult
  {
    public UInt32 Id;
    public UInt32 CompanyId;
    public string CompanyName;
    public string Time;
    public UInt32 Errors;
    public UInt32 Warnings;
    public UInt32 Comments;
  }

  public struct Company
  {
    public UInt32 Id;
    public string Path;
    public bool BackupEnabled;
    public string CompanyName;
  }

  public struct SortCriterion
  {
    public ColumnName Column;
    public bool Descending;
  }

  public struct FilterCriterion
  {
    public ColumnName Column;
    public FilterOperator Operator;
    public string Value;
  }

  public struct User
  {
    public UInt32 Id;
    public string UserName;
    public string Client;
    public string LoginTime;
    public string CompanyName;
  }
}
