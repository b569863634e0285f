/*
 * Estimates a text-to-speech credit cost as character count times a per-provider rate, rounded to
 * two decimals.
 */
using System;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingCreditCostEstimator
{
    public double EstimateTts(string providerKey, int characterCount)
    {
        if (characterCount <= 0)
        {
            return 0;
        }

        double costPerChar = providerKey switch
        {
            "OpenAI" => 0.02631578947368421,
            "ElevenLabs" => 0.03571428571428571,
            "Manual" => 0.0,
            _ => 0.03125
        };

        // Example: 100 characters with "OpenAI" gives 2.631…, which rounds to 2.63.
        var cost = characterCount * costPerChar;
        return System.Math.Round(cost, 2);
    }
}
