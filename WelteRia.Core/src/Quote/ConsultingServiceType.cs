/*
 * The five consulting services that QuoteCalculator prices, in the order of AllServices; each one
 * has a name and a price table there.
 */
namespace WelteRia.Core.Quote;

/// <summary>咨询服务类型。</summary>
public enum ConsultingServiceType
{
    /// <summary>编制项目建议书。</summary>
    ProjectProposalPreparation,

    /// <summary>编制可行性研究报告。</summary>
    FeasibilityStudyPreparation,

    /// <summary>评估项目建议书。</summary>
    ProjectProposalEvaluation,

    /// <summary>评估可行性研究报告。</summary>
    FeasibilityStudyEvaluation,

    /// <summary>初步设计文件评估咨询。</summary>
    PreliminaryDesignEvaluation
}
