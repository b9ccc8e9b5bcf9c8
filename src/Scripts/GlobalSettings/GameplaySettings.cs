/*
 * Settings asset, created from the asset menu, that holds gameplay tuning values: push damage and
 * challenge expressions, a challenge bracket, electricity propagation distance and delay, an
 * iteration cap and a swarm challenge bonus.
 */
using ExpressionEngine;
using EVROLIN;
using EVROLIN.WorldMap;
using UnityEngine;

[CreateAssetMenu(fileName = "GameplaySettings", menuName = "Shining Legacy/Global Settings/Gameplay Settings")]
public class GameplaySettings : ScriptableObject
{
    private const string battleBrainGroup = "Battle Brain";
    private const string difficultyGroup = "Difficulty";
    private const string damageRulesGroup = "Damage Rules";

    public IntExpression<LocomotionComponent.PushExpressionContext> pushDamageExpression;
    public IntExpression<ChallengeExpressionContext> challengeExpression;

    public int challengeBracket = 0;

    //Electricity
    public int electricityPropagationDistance = 3;
    public float electricityPropagationDelay = 1f;

    public int maxIterationStep = 10000;
    public int swarmChallengeBonus = 5;
}
