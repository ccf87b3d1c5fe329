/*
 * Loads cached player profiles from a file in application data. The file holds a UInt16 count,
 * then that many records, each a UInt16 byte length followed by that many bytes passed to
 * PlayerProfile.TryReadFromBytes. A missing file gives an empty list. Any exception is logged and
 * stops reading, keeping the profiles already read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using SquareHeroes.Profile;
using Gnomic.IO;
using Gnomic;

namespace SquareHeroes
{
    /// <summary>
    /// Read a list of PlayerProfiles from a local file.
    /// </summary>
    static class PlayerProfileLocalStorage
    {
        static readonly string FilePath = ApplicationData.GetFullPath("players.cache");
        static readonly Encoding TextEncoding = Encoding.UTF8;

        public static List<PlayerProfile> ReadPlayerProfiles()
        {
            List<PlayerProfile> profiles = new List<PlayerProfile>();
                        
            if (File.Exists(FilePath))
            {
                try
                {
                    using (FileStream fs = File.OpenRead(FilePath))
                    {
                        using (BinaryReader reader = new BinaryReader(fs, TextEncoding))
                        {
                            ushort nProfiles = reader.ReadUInt16();
                            for (int j = 0; j < nProfiles; ++j)
                            {
                                // A record can be at most 65535 bytes.
                                ushort nBytes = reader.ReadUInt16();
                                // Near end of stream ReadBytes can return fewer than nBytes, and
                                // that short array is still parsed.
                                byte[] profData = reader.ReadBytes(nBytes);
                                PlayerProfile prof;
                                // A record that fails to parse is dropped, but its bytes were
                                // already consumed, so the next record still starts at the right
                                // offset.
                                if (ParseProfileResult.Success == PlayerProfile.TryReadFromBytes(profData, out prof))
                                {
                                    if (prof != null)
                                        profiles.Add(prof);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    SquareHeroesGame.Log(LogCategory.ErrorFile, "Error reading player profiles from local storage", e.Message);
                }
            }

            return profiles;
        }
    }
}
