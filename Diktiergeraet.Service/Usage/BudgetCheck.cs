namespace Diktiergeraet.Service.Usage;

/// <summary>Outcome of checking a job against the usage budget.</summary>
public enum BudgetCheck { Reserved, DailyLimitReached, MonthlyLimitReached }
