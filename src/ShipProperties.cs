/*
 * Serializable pairing of a hull type with the bridge level it needs.
 */
using System;
using System.Xml.Serialization;
using ExtensionMethods;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UpgradeValue;

[System.Serializable]
public class ShipProperties
{
	public int requiredBridgeLevel;
	public ShipType shipType;
}
