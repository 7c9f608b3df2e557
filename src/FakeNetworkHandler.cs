/*
 * Subclass that adds nothing, so every member keeps the base class's empty defaults.
 */
using UnityEngine;
using System.Timers;
using RentaBex.Common.Plugin.Domain;

public class FakeNetworkHandler : BaseNetworkHandler
{
}
