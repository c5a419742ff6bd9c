namespace DraneDor.Core;

/// <summary>
/// One progress report. Done and Total count files while checking and bytes while downloading;
/// Message names the current file or says what is happening.
/// </summary>
public sealed record UpdateProgress(string Stage, double Fraction, long Done, long Total, string Message);
