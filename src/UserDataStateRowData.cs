/*
 * Value-compared class record at key 1 naming a user data set and a device serial, with a
 * consistency hash alongside.
 */
using System;
using System.Collections.Generic;
namespace Google.Play.Games.DataStore;

public sealed class UserDataStateRowData
{
    public int PrimaryKey => 1;
    /// <summary>
    /// Strings start empty, so a freshly created row reports IsEmpty and compares equal to other
    /// fresh rows.
    /// </summary>
    public string UserDataSetId { get; set; } = "";
    public string AvdSerialNumber { get; set; } = "";
    public string UserDataConsistencyHash { get; set; } = "";

    /// <summary>
    /// Ignores UserDataConsistencyHash: a row with only a hash set still counts as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(UserDataSetId) && string.IsNullOrEmpty(AvdSerialNumber);

    public override bool Equals(object obj)
    {
        // Compares all three strings ordinally; the type test also makes a null argument unequal.
        return obj is UserDataStateRowData data &&
               UserDataSetId == data.UserDataSetId &&
               AvdSerialNumber == data.AvdSerialNumber &&
               UserDataConsistencyHash == data.UserDataConsistencyHash;
    }

    public override int GetHashCode()
    {
        int hashCode = 971080678;
        hashCode = hashCode * -1521134295 + UserDataSetId.GetHashCode();
        hashCode = hashCode * -1521134295 + AvdSerialNumber.GetHashCode();
        hashCode = hashCode * -1521134295 + UserDataConsistencyHash.GetHashCode();
        return hashCode;
    }

    public static bool operator ==(UserDataStateRowData left, UserDataStateRowData right)
    {
        // The default comparer handles null operands before calling Equals, so two nulls compare
        // equal.
        return EqualityComparer<UserDataStateRowData>.Default.Equals(left, right);
    }

    public static bool operator !=(UserDataStateRowData left, UserDataStateRowData right)
    {
        return !(left == right);
    }

    public override string ToString()
    {
        return $"{{ID={UserDataSetId}, SN={AvdSerialNumber}}}";
    }
}
