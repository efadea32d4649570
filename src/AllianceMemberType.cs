/*
 * Lists the roles a player can hold in an alliance, including having none.
 */
using System;

[Serializable]
public enum AllianceMemberType
{
    LEADER,
    OFFICER,
    MEMBER,
    NO_ALLIANCE
}
