/*
 * Gathers directory attribute names as string constants under short member names, among them the
 * SID, manager, photo and group type attributes.
 */
using System;

namespace DrareRia.V8AccountManagement
{
    static class ADNames
    {
        public const String Name = "Name";
        public const String distName = "distinguishedName";
        public const String SID = "objectSID";
        public const String Manager = "Manager";
        public const String Picture = "thumbnailPhoto";
        public const String SAMAccountName = "sAMAccountName";
        public const String GroupType = "groupType";
    }
}
