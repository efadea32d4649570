/*
 * Plain data holders for an alliance war. AllianceWarState carries both sides' war points, waves
 * and timing plus per-member records, and AllianceMemberWarData holds one player's encounter,
 * battle counts and bridge health ratio.
 */
using System;
using UnityEngine;

public class AllianceWarState
{
	public AllianceData enemyAlliance;
	public AllianceMemberWarData[] enemyPlayers;
	public AllianceMemberWarData[] friendlyPlayers;
	public float enemyWarPoints;
	public float friendlyWarPoints;
	public int enemyWave;
	public int friendlyWave;
	public DateTime startedAt;
	public DateTime finishedAt;
	public DateTime nextAttackAvailableAt;
}

public class AllianceMemberWarData
{
	public EncounterData encounter;
	public string playerId;
	public int totalWarBattles;
	public int totalWarPoints;
	public float bridgeHpRatio;
	public int currentBattlesLeft;
	public bool destroyed;
}
