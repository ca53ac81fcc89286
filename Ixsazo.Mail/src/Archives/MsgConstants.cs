/*
 * Stream and storage names inside an .msg compound file, plus fixed sizes and raw MAPI tag numbers
 * used when reading it.
 */
namespace Archives
{
    internal static class MsgStreamNames
    {
        /// <summary>
        /// Stream holding the fixed-size property entries of the storage it sits in.
        /// </summary>
        public const string PropertiesStreamName = "__properties_version1.0";
        /// <summary>
        /// A substream name is this prefix followed by eight hex digits: the property identifier,
        /// then the property type.
        /// </summary>
        public const string SubstoragePrefix = "__substg1.0_";
        /// <summary>
        /// Recipient and attachment storages append an eight-digit hex index to their prefix; index
        /// 10 gives the suffix 0000000A.
        /// </summary>
        public const string RecipientStoragePrefix = "__recip_version1.0_#";
        public const string AttachmentStoragePrefix = "__attach_version1.0_#";
        /// <summary>
        /// Named-property mapping storage, found at the file root.
        /// </summary>
        public const string NameIdStreamName = "__nameid_version1.0";
        public const int ValueSize32 = 32;
        public const int ValueSize8 = 8;
        public const int ValueSize16 = 16;
    }

    internal static class MapiTags
    {
        /// <summary>
        /// MapiTag04 to MapiTag11 are 1 to 8 times 65536, so their low 16 bits are zero and they
        /// differ only in the high half.
        /// </summary>
        public const uint MapiTag01 = 574529400;
        public const ushort MapiTag02 = 0;
        public const uint MapiTag03 = 0;
        public const uint MapiTag04 = 65536;
        public const uint MapiTag05 = 131072;
        public const uint MapiTag06 = 196608;
        public const uint MapiTag07 = 262144;
        public const uint MapiTag08 = 327680;
        public const uint MapiTag09 = 393216;
        public const uint MapiTag10 = 458752;
        public const uint MapiTag11 = 524288;
        public const uint MapiTag12 = 32768;
        public const uint MapiTag13 = 98308;
        public const uint MapiTag14 = 229381;
        public const uint MapiTag15 = 229382;
        public const uint MapiTag16 = 425991;
        public const uint MapiTag17 = 491528;
        public const uint MapiTag18 = 98313;
        public const uint MapiTag19 = 163852;
        public const uint MapiTag20 = 294925;
        public const uint MapiTag21 = 425999;
        public const uint MapiTag22 = 98320;
        public const uint MapiTag23 = 426001;
        public const uint MapiTag24 = 229394;
        public const uint MapiTag25 = 229395;
        public const uint MapiTag26 = 229408;
        public const uint MapiTag27 = 430081;
        public const uint MapiTag28 = 430082;
        public const uint MapiTag29 = 430083;
        public const uint MapiTag30 = 430084;
        public const uint MapiTag31 = 430085;
        public const uint MapiTag32 = 561158;
        public const uint MapiTag33 = 430087;
        public const uint MapiTag34 = 460288;
    }
}
