/*
 * Cash-flow series kinds and ways of crediting earned value, each numbered from zero.
 */
namespace FacadePM.Domain.Enums;

public enum CashFlowType { Revenue, Cost, Net }
public enum EvmRuleOfCredit { PercentComplete, ZeroHundred, FiftyFifty, Manual }
