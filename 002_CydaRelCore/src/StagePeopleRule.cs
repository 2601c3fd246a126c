/*
 * One stage's people rule, stored per stage name as JSON under the StagePeopleRules setting:
 * whether the stage records who did it, and the people ticked by default. Of gives the stored
 * rule, or the default rule (record, nobody ticked) for a stage without one.
 */
namespace CydaRel.Core;

/// <summary>环节人员规则：记不记人、默认勾选哪些人。</summary>
public sealed class StagePeopleRule
{
    /// <summary>是否记录这道工序的人员（默认记）。</summary>
    public bool Record { get; init; } = true;

    /// <summary>还没做过时默认勾上的人。</summary>
    public IReadOnlyList<string> Defaults { get; init; } = [];

    /// <summary>取某个环节的规则；没有设置过的环节用默认规则。</summary>
    public static StagePeopleRule Of(IReadOnlyDictionary<string, StagePeopleRule> rules, string stage)
        => rules.TryGetValue(stage, out var rule) ? rule : new StagePeopleRule();
}
