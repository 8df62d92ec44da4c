/*
 * Two handover roles, NextCashier at 1 and Manager at 2, so zero is unnamed.
 */
namespace PointOfSale.Models;

public enum HandoverRole
{
    NextCashier = 1,
    Manager
}
