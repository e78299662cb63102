/*
 * Plain data shapes with no behaviour: a backup reply with an ok flag, data, message and code; an
 * optimization config with a level, a count and a list of item rules; one rule's fields; and a
 * single key/value backup entry.
 */
using System.Collections.Generic;

namespace PelsaNex.Client.Views;

#region 数据模型
public class BackupResponse { public bool Ok { get; set; } public string Data { get; set; } public string Msg { get; set; } public string Code { get; set; } }
/// <summary>
/// Items starts as an empty list, so a config built without items still has a list to enumerate.
/// </summary>
public class OptConfigResponse { public bool Ok { get; set; } public string Level { get; set; } public int Count { get; set; } public List<OptItemDto> Items { get; set; } = new(); }
public class OptItemDto { public int Id { get; set; } public string Category { get; set; } = ""; public string Name { get; set; } = ""; public string Description { get; set; } public string ActionType { get; set; } = ""; public string RegPath { get; set; } public string RegName { get; set; } public string RegValue { get; set; } public string RegType { get; set; } public string Cmd { get; set; } public string ServiceName { get; set; } public string PowerPlan { get; set; } }
/// <summary>
/// Type and Category start as "String" and "General", so an entry created without them still
/// carries both values.
/// </summary>
public class BackupEntry { public string FullKey { get; set; } = ""; public string Value { get; set; } = ""; public string Type { get; set; } = "String"; public string Category { get; set; } = "General"; }
#endregion
