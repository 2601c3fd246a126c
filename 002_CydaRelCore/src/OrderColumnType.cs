/*
 * Fixes each column kind to an explicit integer from zero to three.
 */
namespace CydaRel.Core;

/// <summary>物料表自定义列的类型（文本/单选/日期/勾选）。</summary>
public enum OrderColumnType
{
    Text = 0,
    Choice = 1,
    Date = 2,
    Check = 3,
}
