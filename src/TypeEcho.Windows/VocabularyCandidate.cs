/*
 * Defines the enums CandidateReason and CandidateState, whose members take default integer values
 * counting up from zero in declared order.
 */
namespace TypeEcho.Windows;

public enum CandidateReason
{
    HasKeyPhrase,
    HasSemanticIntent,
    ReusablePhrase,
    CrossLanguageExpression,
    ConciseExpression,
}

public enum CandidateState
{
    Detected,
    Suggested,
    Dismissed,
    Promoted,
    Worthy,
    Collected,
    Optional,
}
