using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace App.Encoding
{
	internal partial class EncodedStringTable
	{
		/// <summary>
		/// Every accessor here has the same shape. The number in the method name, the cache slot
		/// read here and the first argument to DecodeAndCache are all the same. The second and
		/// third arguments are where this entry's encoded data starts and how long it is. When
		/// adding or renumbering an entry, change all of these together. Otherwise the slot this
		/// method checks and the slot the decode is told to fill no longer match.
		/// </summary>
		public static string GetCachedString749()
		{
            // The ?? operator falls through only on null. An unfilled slot therefore triggers a
            // decode, and any value already stored is returned as it is, including an empty
            // string. Nothing here locks, so two threads that both find slot 749 null can each
            // call DecodeAndCache for the same entry.
            return EncodedStringTable.CachedStrings[749] ?? EncodedStringTable.DecodeAndCache(749, 23737, 8);
        }
		/// <summary>
		/// Entries are packed back to back: each one starts where the previous one ends. Entry 749
		/// starts at 23737 with length 8, so 750 starts at 23745.
		/// </summary>
		public static string GetCachedString750()
		{
            // Entry 750 spans 23745 to 23747 (length 3), so 751 starts at 23748. If one length
            // changes, every later offset must move by the same amount, or entries will overlap or
            // leave gaps.
            return EncodedStringTable.CachedStrings[750] ?? EncodedStringTable.DecodeAndCache(750, 23745, 3);
        }
		public static string GetCachedString751()
		{
            // Entry 751 has length 23 and starts at 23748, so 752 starts at 23771.
            return EncodedStringTable.CachedStrings[751] ?? EncodedStringTable.DecodeAndCache(751, 23748, 23);
        }
		public static string GetCachedString752()
		{
            // Length 1 is the shortest span in this table. It covers the single position 23771,
            // and 753 starts directly after it at 23772.
            return EncodedStringTable.CachedStrings[752] ?? EncodedStringTable.DecodeAndCache(752, 23771, 1);
        }
		public static string GetCachedString753()
		{
            // Entry 753 covers 27 positions from 23772 and ends at 23798, so 754 begins at 23799.
            return EncodedStringTable.CachedStrings[753] ?? EncodedStringTable.DecodeAndCache(753, 23772, 27);
        }
		public static string GetCachedString754()
		{
            // Entry 754 covers 23799 to 23822 (length 24), so 755 starts at 23823.
            return EncodedStringTable.CachedStrings[754] ?? EncodedStringTable.DecodeAndCache(754, 23799, 24);
        }
		public static string GetCachedString755()
		{
            // Entry 755 has length 30 and starts at 23823, so 756 starts at 23853.
            return EncodedStringTable.CachedStrings[755] ?? EncodedStringTable.DecodeAndCache(755, 23823, 30);
        }
		public static string GetCachedString756()
		{
            // Entry 756 has length 24 from 23853, so 757 starts at 23877.
            return EncodedStringTable.CachedStrings[756] ?? EncodedStringTable.DecodeAndCache(756, 23853, 24);
        }
		public static string GetCachedString757()
		{
            return EncodedStringTable.CachedStrings[757] ?? EncodedStringTable.DecodeAndCache(757, 23877, 29);
        }
		public static string GetCachedString758()
		{
            // Entry 758 is only 4 long, taking 23906 to 23909, and 759 starts at 23910.
            return EncodedStringTable.CachedStrings[758] ?? EncodedStringTable.DecodeAndCache(758, 23906, 4);
        }
		public static string GetCachedString759()
		{
            // Entry 759 has length 33 and starts at 23910, so 760 starts at 23943.
            return EncodedStringTable.CachedStrings[759] ?? EncodedStringTable.DecodeAndCache(759, 23910, 33);
        }
		public static string GetCachedString760()
		{
            return EncodedStringTable.CachedStrings[760] ?? EncodedStringTable.DecodeAndCache(760, 23943, 28);
        }
		public static string GetCachedString761()
		{
            return EncodedStringTable.CachedStrings[761] ?? EncodedStringTable.DecodeAndCache(761, 23971, 7);
        }
		public static string GetCachedString762()
		{
            return EncodedStringTable.CachedStrings[762] ?? EncodedStringTable.DecodeAndCache(762, 23978, 32);
        }
		public static string GetCachedString763()
		{
            return EncodedStringTable.CachedStrings[763] ?? EncodedStringTable.DecodeAndCache(763, 24010, 29);
        }
		public static string GetCachedString764()
		{
            return EncodedStringTable.CachedStrings[764] ?? EncodedStringTable.DecodeAndCache(764, 24039, 13);
        }
		public static string GetCachedString765()
		{
            return EncodedStringTable.CachedStrings[765] ?? EncodedStringTable.DecodeAndCache(765, 24052, 33);
        }
		public static string GetCachedString766()
		{
            return EncodedStringTable.CachedStrings[766] ?? EncodedStringTable.DecodeAndCache(766, 24085, 8);
        }
		public static string GetCachedString767()
		{
            return EncodedStringTable.CachedStrings[767] ?? EncodedStringTable.DecodeAndCache(767, 24093, 5);
        }
		public static string GetCachedString768()
		{
            return EncodedStringTable.CachedStrings[768] ?? EncodedStringTable.DecodeAndCache(768, 24098, 4);
        }
		public static string GetCachedString769()
		{
            return EncodedStringTable.CachedStrings[769] ?? EncodedStringTable.DecodeAndCache(769, 24102, 8);
        }
		public static string GetCachedString770()
		{
            return EncodedStringTable.CachedStrings[770] ?? EncodedStringTable.DecodeAndCache(770, 24110, 5);
        }
		public static string GetCachedString771()
		{
            // Entry 771 covers 35 positions from 24115 and ends at 24149, just before 772 at
            // 24150.
            return EncodedStringTable.CachedStrings[771] ?? EncodedStringTable.DecodeAndCache(771, 24115, 35);
        }
		public static string GetCachedString772()
		{
            // Entry 772 covers 53 positions from 24150, so 773 starts at 24203.
            return EncodedStringTable.CachedStrings[772] ?? EncodedStringTable.DecodeAndCache(772, 24150, 53);
        }
		public static string GetCachedString773()
		{
            return EncodedStringTable.CachedStrings[773] ?? EncodedStringTable.DecodeAndCache(773, 24203, 38);
        }
		public static string GetCachedString774()
		{
            return EncodedStringTable.CachedStrings[774] ?? EncodedStringTable.DecodeAndCache(774, 24241, 15);
        }
		public static string GetCachedString775()
		{
            return EncodedStringTable.CachedStrings[775] ?? EncodedStringTable.DecodeAndCache(775, 24256, 31);
        }
		public static string GetCachedString776()
		{
            return EncodedStringTable.CachedStrings[776] ?? EncodedStringTable.DecodeAndCache(776, 24287, 29);
        }
		public static string GetCachedString777()
		{
            return EncodedStringTable.CachedStrings[777] ?? EncodedStringTable.DecodeAndCache(777, 24316, 17);
        }
		public static string GetCachedString778()
		{
            return EncodedStringTable.CachedStrings[778] ?? EncodedStringTable.DecodeAndCache(778, 24333, 17);
        }
		public static string GetCachedString779()
		{
            return EncodedStringTable.CachedStrings[779] ?? EncodedStringTable.DecodeAndCache(779, 24350, 33);
        }
		public static string GetCachedString780()
		{
            // Entry 780 has length 45 from 24383, so 781 starts at 24428.
            return EncodedStringTable.CachedStrings[780] ?? EncodedStringTable.DecodeAndCache(780, 24383, 45);
        }
		public static string GetCachedString781()
		{
            return EncodedStringTable.CachedStrings[781] ?? EncodedStringTable.DecodeAndCache(781, 24428, 24);
        }
		public static string GetCachedString782()
		{
            return EncodedStringTable.CachedStrings[782] ?? EncodedStringTable.DecodeAndCache(782, 24452, 24);
        }
		public static string GetCachedString783()
		{
            return EncodedStringTable.CachedStrings[783] ?? EncodedStringTable.DecodeAndCache(783, 24476, 19);
        }
		public static string GetCachedString784()
		{
            // Entry 784 takes 24495 to 24497 (length 3), so 785 starts at 24498.
            return EncodedStringTable.CachedStrings[784] ?? EncodedStringTable.DecodeAndCache(784, 24495, 3);
        }
		public static string GetCachedString785()
		{
            // Entries 785 and 786 both have length 2. They take 24498 to 24499 and 24500 to 24501,
            // so 787 starts at 24502.
            return EncodedStringTable.CachedStrings[785] ?? EncodedStringTable.DecodeAndCache(785, 24498, 2);
        }
		public static string GetCachedString786()
		{
            return EncodedStringTable.CachedStrings[786] ?? EncodedStringTable.DecodeAndCache(786, 24500, 2);
        }
		public static string GetCachedString787()
		{
            return EncodedStringTable.CachedStrings[787] ?? EncodedStringTable.DecodeAndCache(787, 24502, 4);
        }
		public static string GetCachedString788()
		{
            return EncodedStringTable.CachedStrings[788] ?? EncodedStringTable.DecodeAndCache(788, 24506, 4);
        }
		public static string GetCachedString789()
		{
            return EncodedStringTable.CachedStrings[789] ?? EncodedStringTable.DecodeAndCache(789, 24510, 17);
        }
		public static string GetCachedString790()
		{
            // Another one-position entry at 24527, so 791 starts at 24528.
            return EncodedStringTable.CachedStrings[790] ?? EncodedStringTable.DecodeAndCache(790, 24527, 1);
        }
		public static string GetCachedString791()
		{
            return EncodedStringTable.CachedStrings[791] ?? EncodedStringTable.DecodeAndCache(791, 24528, 9);
        }
		public static string GetCachedString792()
		{
            return EncodedStringTable.CachedStrings[792] ?? EncodedStringTable.DecodeAndCache(792, 24537, 12);
        }
		public static string GetCachedString793()
		{
            return EncodedStringTable.CachedStrings[793] ?? EncodedStringTable.DecodeAndCache(793, 24549, 13);
        }
		public static string GetCachedString794()
		{
            return EncodedStringTable.CachedStrings[794] ?? EncodedStringTable.DecodeAndCache(794, 24562, 9);
        }
		public static string GetCachedString795()
		{
            return EncodedStringTable.CachedStrings[795] ?? EncodedStringTable.DecodeAndCache(795, 24571, 11);
        }
		public static string GetCachedString796()
		{
            return EncodedStringTable.CachedStrings[796] ?? EncodedStringTable.DecodeAndCache(796, 24582, 8);
        }
		public static string GetCachedString797()
		{
            return EncodedStringTable.CachedStrings[797] ?? EncodedStringTable.DecodeAndCache(797, 24590, 20);
        }
		public static string GetCachedString798()
		{
            return EncodedStringTable.CachedStrings[798] ?? EncodedStringTable.DecodeAndCache(798, 24610, 6);
        }
		public static string GetCachedString799()
		{
            return EncodedStringTable.CachedStrings[799] ?? EncodedStringTable.DecodeAndCache(799, 24616, 4);
        }
		public static string GetCachedString800()
		{
            return EncodedStringTable.CachedStrings[800] ?? EncodedStringTable.DecodeAndCache(800, 24620, 11);
        }
		public static string GetCachedString801()
		{
            return EncodedStringTable.CachedStrings[801] ?? EncodedStringTable.DecodeAndCache(801, 24631, 5);
        }
		public static string GetCachedString802()
		{
            return EncodedStringTable.CachedStrings[802] ?? EncodedStringTable.DecodeAndCache(802, 24636, 12);
        }
		public static string GetCachedString803()
		{
            return EncodedStringTable.CachedStrings[803] ?? EncodedStringTable.DecodeAndCache(803, 24648, 6);
        }
		public static string GetCachedString804()
		{
            return EncodedStringTable.CachedStrings[804] ?? EncodedStringTable.DecodeAndCache(804, 24654, 11);
        }
		public static string GetCachedString805()
		{
            return EncodedStringTable.CachedStrings[805] ?? EncodedStringTable.DecodeAndCache(805, 24665, 4);
        }
		public static string GetCachedString806()
		{
            // Entry 806 covers 37 positions from 24669, so 807 starts at 24706.
            return EncodedStringTable.CachedStrings[806] ?? EncodedStringTable.DecodeAndCache(806, 24669, 37);
        }
		public static string GetCachedString807()
		{
            return EncodedStringTable.CachedStrings[807] ?? EncodedStringTable.DecodeAndCache(807, 24706, 3);
        }
		public static string GetCachedString808()
		{
            return EncodedStringTable.CachedStrings[808] ?? EncodedStringTable.DecodeAndCache(808, 24709, 5);
        }
		public static string GetCachedString809()
		{
            return EncodedStringTable.CachedStrings[809] ?? EncodedStringTable.DecodeAndCache(809, 24714, 7);
        }
		public static string GetCachedString810()
		{
            return EncodedStringTable.CachedStrings[810] ?? EncodedStringTable.DecodeAndCache(810, 24721, 8);
        }
		public static string GetCachedString811()
		{
            return EncodedStringTable.CachedStrings[811] ?? EncodedStringTable.DecodeAndCache(811, 24729, 7);
        }
		public static string GetCachedString812()
		{
            return EncodedStringTable.CachedStrings[812] ?? EncodedStringTable.DecodeAndCache(812, 24736, 6);
        }
		public static string GetCachedString813()
		{
            return EncodedStringTable.CachedStrings[813] ?? EncodedStringTable.DecodeAndCache(813, 24742, 13);
        }
		public static string GetCachedString814()
		{
            return EncodedStringTable.CachedStrings[814] ?? EncodedStringTable.DecodeAndCache(814, 24755, 3);
        }
		public static string GetCachedString815()
		{
            // Entries 815, 816 and 817 each have length 3, with starts at 24758, 24761 and 24764.
            // Entry 818 therefore starts at 24767.
            return EncodedStringTable.CachedStrings[815] ?? EncodedStringTable.DecodeAndCache(815, 24758, 3);
        }
		public static string GetCachedString816()
		{
            return EncodedStringTable.CachedStrings[816] ?? EncodedStringTable.DecodeAndCache(816, 24761, 3);
        }
		public static string GetCachedString817()
		{
            return EncodedStringTable.CachedStrings[817] ?? EncodedStringTable.DecodeAndCache(817, 24764, 3);
        }
		public static string GetCachedString818()
		{
            return EncodedStringTable.CachedStrings[818] ?? EncodedStringTable.DecodeAndCache(818, 24767, 4);
        }
		public static string GetCachedString819()
		{
            return EncodedStringTable.CachedStrings[819] ?? EncodedStringTable.DecodeAndCache(819, 24771, 5);
        }
		public static string GetCachedString820()
		{
            return EncodedStringTable.CachedStrings[820] ?? EncodedStringTable.DecodeAndCache(820, 24776, 11);
        }
		public static string GetCachedString821()
		{
            return EncodedStringTable.CachedStrings[821] ?? EncodedStringTable.DecodeAndCache(821, 24787, 4);
        }
		public static string GetCachedString822()
		{
            return EncodedStringTable.CachedStrings[822] ?? EncodedStringTable.DecodeAndCache(822, 24791, 12);
        }
		public static string GetCachedString823()
		{
            return EncodedStringTable.CachedStrings[823] ?? EncodedStringTable.DecodeAndCache(823, 24803, 5);
        }
		public static string GetCachedString824()
		{
            return EncodedStringTable.CachedStrings[824] ?? EncodedStringTable.DecodeAndCache(824, 24808, 6);
        }
		public static string GetCachedString825()
		{
            // A one-position entry at 24814, so 826 starts at 24815.
            return EncodedStringTable.CachedStrings[825] ?? EncodedStringTable.DecodeAndCache(825, 24814, 1);
        }
		public static string GetCachedString826()
		{
            return EncodedStringTable.CachedStrings[826] ?? EncodedStringTable.DecodeAndCache(826, 24815, 12);
        }
		public static string GetCachedString827()
		{
            return EncodedStringTable.CachedStrings[827] ?? EncodedStringTable.DecodeAndCache(827, 24827, 37);
        }
		public static string GetCachedString828()
		{
            return EncodedStringTable.CachedStrings[828] ?? EncodedStringTable.DecodeAndCache(828, 24864, 35);
        }
		public static string GetCachedString829()
		{
            // Entry 829 spans 58 positions from 24899, so 830 starts at 24957.
            return EncodedStringTable.CachedStrings[829] ?? EncodedStringTable.DecodeAndCache(829, 24899, 58);
        }
		public static string GetCachedString830()
		{
            return EncodedStringTable.CachedStrings[830] ?? EncodedStringTable.DecodeAndCache(830, 24957, 20);
        }
		public static string GetCachedString831()
		{
            return EncodedStringTable.CachedStrings[831] ?? EncodedStringTable.DecodeAndCache(831, 24977, 14);
        }
		public static string GetCachedString832()
		{
            return EncodedStringTable.CachedStrings[832] ?? EncodedStringTable.DecodeAndCache(832, 24991, 16);
        }
		public static string GetCachedString833()
		{
            return EncodedStringTable.CachedStrings[833] ?? EncodedStringTable.DecodeAndCache(833, 25007, 27);
        }
		public static string GetCachedString834()
		{
            return EncodedStringTable.CachedStrings[834] ?? EncodedStringTable.DecodeAndCache(834, 25034, 34);
        }
		public static string GetCachedString835()
		{
            // Entry 835 has length 65 and starts at 25068, so 836 starts at 25133.
            return EncodedStringTable.CachedStrings[835] ?? EncodedStringTable.DecodeAndCache(835, 25068, 65);
        }
		public static string GetCachedString836()
		{
            return EncodedStringTable.CachedStrings[836] ?? EncodedStringTable.DecodeAndCache(836, 25133, 14);
        }
		public static string GetCachedString837()
		{
            return EncodedStringTable.CachedStrings[837] ?? EncodedStringTable.DecodeAndCache(837, 25147, 12);
        }
		public static string GetCachedString838()
		{
            return EncodedStringTable.CachedStrings[838] ?? EncodedStringTable.DecodeAndCache(838, 25159, 8);
        }
		public static string GetCachedString839()
		{
            return EncodedStringTable.CachedStrings[839] ?? EncodedStringTable.DecodeAndCache(839, 25167, 11);
        }
		public static string GetCachedString840()
		{
            // Entry 840 has length 2 and covers 25178 and 25179, so 841 starts at 25180.
            return EncodedStringTable.CachedStrings[840] ?? EncodedStringTable.DecodeAndCache(840, 25178, 2);
        }
		public static string GetCachedString841()
		{
            return EncodedStringTable.CachedStrings[841] ?? EncodedStringTable.DecodeAndCache(841, 25180, 21);
        }
		public static string GetCachedString842()
		{
            return EncodedStringTable.CachedStrings[842] ?? EncodedStringTable.DecodeAndCache(842, 25201, 13);
        }
		public static string GetCachedString843()
		{
            return EncodedStringTable.CachedStrings[843] ?? EncodedStringTable.DecodeAndCache(843, 25214, 3);
        }
		public static string GetCachedString844()
		{
            return EncodedStringTable.CachedStrings[844] ?? EncodedStringTable.DecodeAndCache(844, 25217, 6);
        }
		public static string GetCachedString845()
		{
            return EncodedStringTable.CachedStrings[845] ?? EncodedStringTable.DecodeAndCache(845, 25223, 11);
        }
		public static string GetCachedString846()
		{
            return EncodedStringTable.CachedStrings[846] ?? EncodedStringTable.DecodeAndCache(846, 25234, 13);
        }
		public static string GetCachedString847()
		{
            // Entry 847 has length 56 and starts at 25247, so 848 starts at 25303.
            return EncodedStringTable.CachedStrings[847] ?? EncodedStringTable.DecodeAndCache(847, 25247, 56);
        }
		public static string GetCachedString848()
		{
            return EncodedStringTable.CachedStrings[848] ?? EncodedStringTable.DecodeAndCache(848, 25303, 28);
        }
		public static string GetCachedString849()
		{
            return EncodedStringTable.CachedStrings[849] ?? EncodedStringTable.DecodeAndCache(849, 25331, 20);
        }
		public static string GetCachedString850()
		{
            // A one-position entry at 25351, so 851 starts at 25352.
            return EncodedStringTable.CachedStrings[850] ?? EncodedStringTable.DecodeAndCache(850, 25351, 1);
        }
		public static string GetCachedString851()
		{
            // Entry 851 has length 46 from 25352, so 852 starts at 25398.
            return EncodedStringTable.CachedStrings[851] ?? EncodedStringTable.DecodeAndCache(851, 25352, 46);
        }
		public static string GetCachedString852()
		{
            return EncodedStringTable.CachedStrings[852] ?? EncodedStringTable.DecodeAndCache(852, 25398, 9);
        }
		public static string GetCachedString853()
		{
            return EncodedStringTable.CachedStrings[853] ?? EncodedStringTable.DecodeAndCache(853, 25407, 41);
        }
		public static string GetCachedString854()
		{
            // Entry 854 spans 80 positions from 25448, so 855 starts at 25528.
            return EncodedStringTable.CachedStrings[854] ?? EncodedStringTable.DecodeAndCache(854, 25448, 80);
        }
		public static string GetCachedString855()
		{
            return EncodedStringTable.CachedStrings[855] ?? EncodedStringTable.DecodeAndCache(855, 25528, 40);
        }
		public static string GetCachedString856()
		{
            return EncodedStringTable.CachedStrings[856] ?? EncodedStringTable.DecodeAndCache(856, 25568, 37);
        }
		public static string GetCachedString857()
		{
            return EncodedStringTable.CachedStrings[857] ?? EncodedStringTable.DecodeAndCache(857, 25605, 38);
        }
		public static string GetCachedString858()
		{
            return EncodedStringTable.CachedStrings[858] ?? EncodedStringTable.DecodeAndCache(858, 25643, 7);
        }
		public static string GetCachedString859()
		{
            return EncodedStringTable.CachedStrings[859] ?? EncodedStringTable.DecodeAndCache(859, 25650, 33);
        }
		public static string GetCachedString860()
		{
            return EncodedStringTable.CachedStrings[860] ?? EncodedStringTable.DecodeAndCache(860, 25683, 37);
        }
		public static string GetCachedString861()
		{
            return EncodedStringTable.CachedStrings[861] ?? EncodedStringTable.DecodeAndCache(861, 25720, 46);
        }
		public static string GetCachedString862()
		{
            // At 109 this is the longest entry here. It runs from 25766, so 863 starts at 25875.
            return EncodedStringTable.CachedStrings[862] ?? EncodedStringTable.DecodeAndCache(862, 25766, 109);
        }
		public static string GetCachedString863()
		{
            return EncodedStringTable.CachedStrings[863] ?? EncodedStringTable.DecodeAndCache(863, 25875, 5);
        }
		public static string GetCachedString864()
		{
            return EncodedStringTable.CachedStrings[864] ?? EncodedStringTable.DecodeAndCache(864, 25880, 8);
        }
		public static string GetCachedString865()
		{
            return EncodedStringTable.CachedStrings[865] ?? EncodedStringTable.DecodeAndCache(865, 25888, 32);
        }
		public static string GetCachedString866()
		{
            // Entry 866 has length 82 and starts at 25920, so 867 starts at 26002.
            return EncodedStringTable.CachedStrings[866] ?? EncodedStringTable.DecodeAndCache(866, 25920, 82);
        }
		public static string GetCachedString867()
		{
            return EncodedStringTable.CachedStrings[867] ?? EncodedStringTable.DecodeAndCache(867, 26002, 44);
        }
		public static string GetCachedString868()
		{
            // Entry 868 has length 65 from 26046, the same length as 835, and 869 starts at 26111.
            return EncodedStringTable.CachedStrings[868] ?? EncodedStringTable.DecodeAndCache(868, 26046, 65);
        }
		public static string GetCachedString869()
		{
            // Entry 869 has length 108 and starts at 26111, so 870 starts at 26219.
            return EncodedStringTable.CachedStrings[869] ?? EncodedStringTable.DecodeAndCache(869, 26111, 108);
        }
		public static string GetCachedString870()
		{
            return EncodedStringTable.CachedStrings[870] ?? EncodedStringTable.DecodeAndCache(870, 26219, 30);
        }
		public static string GetCachedString871()
		{
            return EncodedStringTable.CachedStrings[871] ?? EncodedStringTable.DecodeAndCache(871, 26249, 41);
        }
		public static string GetCachedString872()
		{
            return EncodedStringTable.CachedStrings[872] ?? EncodedStringTable.DecodeAndCache(872, 26290, 28);
        }
		public static string GetCachedString873()
		{
            // Entry 873 has length 104 and starts at 26318, so 874 starts at 26422.
            return EncodedStringTable.CachedStrings[873] ?? EncodedStringTable.DecodeAndCache(873, 26318, 104);
        }
		public static string GetCachedString874()
		{
            // Entry 874 has length 72 from 26422, so 875 starts at 26494.
            return EncodedStringTable.CachedStrings[874] ?? EncodedStringTable.DecodeAndCache(874, 26422, 72);
        }
		public static string GetCachedString875()
		{
            // Entry 875 has length 64 from 26494, so 876 starts at 26558.
            return EncodedStringTable.CachedStrings[875] ?? EncodedStringTable.DecodeAndCache(875, 26494, 64);
        }
		public static string GetCachedString876()
		{
            return EncodedStringTable.CachedStrings[876] ?? EncodedStringTable.DecodeAndCache(876, 26558, 27);
        }
		public static string GetCachedString877()
		{
            return EncodedStringTable.CachedStrings[877] ?? EncodedStringTable.DecodeAndCache(877, 26585, 41);
        }
		public static string GetCachedString878()
		{
            return EncodedStringTable.CachedStrings[878] ?? EncodedStringTable.DecodeAndCache(878, 26626, 12);
        }
		public static string GetCachedString879()
		{
            return EncodedStringTable.CachedStrings[879] ?? EncodedStringTable.DecodeAndCache(879, 26638, 39);
        }
		public static string GetCachedString880()
		{
            return EncodedStringTable.CachedStrings[880] ?? EncodedStringTable.DecodeAndCache(880, 26677, 40);
        }
		public static string GetCachedString881()
		{
            return EncodedStringTable.CachedStrings[881] ?? EncodedStringTable.DecodeAndCache(881, 26717, 42);
        }
		public static string GetCachedString882()
		{
            return EncodedStringTable.CachedStrings[882] ?? EncodedStringTable.DecodeAndCache(882, 26759, 51);
        }
		public static string GetCachedString883()
		{
            return EncodedStringTable.CachedStrings[883] ?? EncodedStringTable.DecodeAndCache(883, 26810, 29);
        }
		public static string GetCachedString884()
		{
            // A one-position entry at 26839, so 885 starts at 26840.
            return EncodedStringTable.CachedStrings[884] ?? EncodedStringTable.DecodeAndCache(884, 26839, 1);
        }
		public static string GetCachedString885()
		{
            return EncodedStringTable.CachedStrings[885] ?? EncodedStringTable.DecodeAndCache(885, 26840, 48);
        }
		public static string GetCachedString886()
		{
            return EncodedStringTable.CachedStrings[886] ?? EncodedStringTable.DecodeAndCache(886, 26888, 36);
        }
		public static string GetCachedString887()
		{
            return EncodedStringTable.CachedStrings[887] ?? EncodedStringTable.DecodeAndCache(887, 26924, 45);
        }
		public static string GetCachedString888()
		{
            return EncodedStringTable.CachedStrings[888] ?? EncodedStringTable.DecodeAndCache(888, 26969, 32);
        }
		public static string GetCachedString889()
		{
            return EncodedStringTable.CachedStrings[889] ?? EncodedStringTable.DecodeAndCache(889, 27001, 34);
        }
		public static string GetCachedString890()
		{
            return EncodedStringTable.CachedStrings[890] ?? EncodedStringTable.DecodeAndCache(890, 27035, 23);
        }
		public static string GetCachedString891()
		{
            return EncodedStringTable.CachedStrings[891] ?? EncodedStringTable.DecodeAndCache(891, 27058, 11);
        }
		public static string GetCachedString892()
		{
            // Entries 892 and 893 both have length 37 and start at 27069 and 27106, so 894 starts
            // at 27143.
            return EncodedStringTable.CachedStrings[892] ?? EncodedStringTable.DecodeAndCache(892, 27069, 37);
        }
		public static string GetCachedString893()
		{
            return EncodedStringTable.CachedStrings[893] ?? EncodedStringTable.DecodeAndCache(893, 27106, 37);
        }
		public static string GetCachedString894()
		{
            return EncodedStringTable.CachedStrings[894] ?? EncodedStringTable.DecodeAndCache(894, 27143, 38);
        }
		public static string GetCachedString895()
		{
            return EncodedStringTable.CachedStrings[895] ?? EncodedStringTable.DecodeAndCache(895, 27181, 6);
        }
		public static string GetCachedString896()
		{
            return EncodedStringTable.CachedStrings[896] ?? EncodedStringTable.DecodeAndCache(896, 27187, 28);
        }
		public static string GetCachedString897()
		{
            return EncodedStringTable.CachedStrings[897] ?? EncodedStringTable.DecodeAndCache(897, 27215, 18);
        }
		public static string GetCachedString898()
		{
            // Entries 898, 899 and 900 have lengths 63, 61 and 59 and start at 27233, 27296 and
            // 27357, so 901 starts at 27416.
            return EncodedStringTable.CachedStrings[898] ?? EncodedStringTable.DecodeAndCache(898, 27233, 63);
        }
		public static string GetCachedString899()
		{
            return EncodedStringTable.CachedStrings[899] ?? EncodedStringTable.DecodeAndCache(899, 27296, 61);
        }
		public static string GetCachedString900()
		{
            return EncodedStringTable.CachedStrings[900] ?? EncodedStringTable.DecodeAndCache(900, 27357, 59);
        }
		public static string GetCachedString901()
		{
            return EncodedStringTable.CachedStrings[901] ?? EncodedStringTable.DecodeAndCache(901, 27416, 44);
        }
		public static string GetCachedString902()
		{
            // Entry 902 has length 57 from 27460, so 903 starts at 27517.
            return EncodedStringTable.CachedStrings[902] ?? EncodedStringTable.DecodeAndCache(902, 27460, 57);
        }
		public static string GetCachedString903()
		{
            return EncodedStringTable.CachedStrings[903] ?? EncodedStringTable.DecodeAndCache(903, 27517, 4);
        }
		public static string GetCachedString904()
		{
            return EncodedStringTable.CachedStrings[904] ?? EncodedStringTable.DecodeAndCache(904, 27521, 50);
        }
		public static string GetCachedString905()
		{
            return EncodedStringTable.CachedStrings[905] ?? EncodedStringTable.DecodeAndCache(905, 27571, 57);
        }
		public static string GetCachedString906()
		{
            return EncodedStringTable.CachedStrings[906] ?? EncodedStringTable.DecodeAndCache(906, 27628, 51);
        }
		public static string GetCachedString907()
		{
            return EncodedStringTable.CachedStrings[907] ?? EncodedStringTable.DecodeAndCache(907, 27679, 4);
        }
		public static string GetCachedString908()
		{
            return EncodedStringTable.CachedStrings[908] ?? EncodedStringTable.DecodeAndCache(908, 27683, 44);
        }
		public static string GetCachedString909()
		{
            return EncodedStringTable.CachedStrings[909] ?? EncodedStringTable.DecodeAndCache(909, 27727, 55);
        }
		public static string GetCachedString910()
		{
            return EncodedStringTable.CachedStrings[910] ?? EncodedStringTable.DecodeAndCache(910, 27782, 52);
        }
		public static string GetCachedString911()
		{
            return EncodedStringTable.CachedStrings[911] ?? EncodedStringTable.DecodeAndCache(911, 27834, 10);
        }
		public static string GetCachedString912()
		{
            return EncodedStringTable.CachedStrings[912] ?? EncodedStringTable.DecodeAndCache(912, 27844, 12);
        }
		public static string GetCachedString913()
		{
            return EncodedStringTable.CachedStrings[913] ?? EncodedStringTable.DecodeAndCache(913, 27856, 22);
        }
		public static string GetCachedString914()
		{
            return EncodedStringTable.CachedStrings[914] ?? EncodedStringTable.DecodeAndCache(914, 27878, 19);
        }
		public static string GetCachedString915()
		{
            return EncodedStringTable.CachedStrings[915] ?? EncodedStringTable.DecodeAndCache(915, 27897, 23);
        }
		public static string GetCachedString916()
		{
            return EncodedStringTable.CachedStrings[916] ?? EncodedStringTable.DecodeAndCache(916, 27920, 14);
        }
		public static string GetCachedString917()
		{
            return EncodedStringTable.CachedStrings[917] ?? EncodedStringTable.DecodeAndCache(917, 27934, 18);
        }
		public static string GetCachedString918()
		{
            return EncodedStringTable.CachedStrings[918] ?? EncodedStringTable.DecodeAndCache(918, 27952, 24);
        }
		public static string GetCachedString919()
		{
            return EncodedStringTable.CachedStrings[919] ?? EncodedStringTable.DecodeAndCache(919, 27976, 28);
        }
		public static string GetCachedString920()
		{
            return EncodedStringTable.CachedStrings[920] ?? EncodedStringTable.DecodeAndCache(920, 28004, 20);
        }
		public static string GetCachedString921()
		{
            return EncodedStringTable.CachedStrings[921] ?? EncodedStringTable.DecodeAndCache(921, 28024, 24);
        }
		public static string GetCachedString922()
		{
            return EncodedStringTable.CachedStrings[922] ?? EncodedStringTable.DecodeAndCache(922, 28048, 6);
        }
		public static string GetCachedString923()
		{
            return EncodedStringTable.CachedStrings[923] ?? EncodedStringTable.DecodeAndCache(923, 28054, 7);
        }
		public static string GetCachedString924()
		{
            return EncodedStringTable.CachedStrings[924] ?? EncodedStringTable.DecodeAndCache(924, 28061, 14);
        }
		public static string GetCachedString925()
		{
            return EncodedStringTable.CachedStrings[925] ?? EncodedStringTable.DecodeAndCache(925, 28075, 13);
        }
		public static string GetCachedString926()
		{
            return EncodedStringTable.CachedStrings[926] ?? EncodedStringTable.DecodeAndCache(926, 28088, 13);
        }
		public static string GetCachedString927()
		{
            return EncodedStringTable.CachedStrings[927] ?? EncodedStringTable.DecodeAndCache(927, 28101, 15);
        }
		public static string GetCachedString928()
		{
            return EncodedStringTable.CachedStrings[928] ?? EncodedStringTable.DecodeAndCache(928, 28116, 19);
        }
		public static string GetCachedString929()
		{
            return EncodedStringTable.CachedStrings[929] ?? EncodedStringTable.DecodeAndCache(929, 28135, 16);
        }
		public static string GetCachedString930()
		{
            return EncodedStringTable.CachedStrings[930] ?? EncodedStringTable.DecodeAndCache(930, 28151, 20);
        }
		public static string GetCachedString931()
		{
            return EncodedStringTable.CachedStrings[931] ?? EncodedStringTable.DecodeAndCache(931, 28171, 20);
        }
		public static string GetCachedString932()
		{
            return EncodedStringTable.CachedStrings[932] ?? EncodedStringTable.DecodeAndCache(932, 28191, 24);
        }
		public static string GetCachedString933()
		{
            return EncodedStringTable.CachedStrings[933] ?? EncodedStringTable.DecodeAndCache(933, 28215, 27);
        }
		public static string GetCachedString934()
		{
            return EncodedStringTable.CachedStrings[934] ?? EncodedStringTable.DecodeAndCache(934, 28242, 31);
        }
		public static string GetCachedString935()
		{
            return EncodedStringTable.CachedStrings[935] ?? EncodedStringTable.DecodeAndCache(935, 28273, 7);
        }
		public static string GetCachedString936()
		{
            return EncodedStringTable.CachedStrings[936] ?? EncodedStringTable.DecodeAndCache(936, 28280, 7);
        }
		public static string GetCachedString937()
		{
            return EncodedStringTable.CachedStrings[937] ?? EncodedStringTable.DecodeAndCache(937, 28287, 6);
        }
		public static string GetCachedString938()
		{
            return EncodedStringTable.CachedStrings[938] ?? EncodedStringTable.DecodeAndCache(938, 28293, 9);
        }
		public static string GetCachedString939()
		{
            return EncodedStringTable.CachedStrings[939] ?? EncodedStringTable.DecodeAndCache(939, 28302, 12);
        }
		public static string GetCachedString940()
		{
            return EncodedStringTable.CachedStrings[940] ?? EncodedStringTable.DecodeAndCache(940, 28314, 4);
        }
		public static string GetCachedString941()
		{
            // Entry 941 has length 2 and covers 28318 and 28319, so 942 starts at 28320.
            return EncodedStringTable.CachedStrings[941] ?? EncodedStringTable.DecodeAndCache(941, 28318, 2);
        }
		public static string GetCachedString942()
		{
            return EncodedStringTable.CachedStrings[942] ?? EncodedStringTable.DecodeAndCache(942, 28320, 16);
        }
		public static string GetCachedString943()
		{
            return EncodedStringTable.CachedStrings[943] ?? EncodedStringTable.DecodeAndCache(943, 28336, 13);
        }
		public static string GetCachedString944()
		{
            return EncodedStringTable.CachedStrings[944] ?? EncodedStringTable.DecodeAndCache(944, 28349, 17);
        }
		public static string GetCachedString945()
		{
            return EncodedStringTable.CachedStrings[945] ?? EncodedStringTable.DecodeAndCache(945, 28366, 18);
        }
		public static string GetCachedString946()
		{
            return EncodedStringTable.CachedStrings[946] ?? EncodedStringTable.DecodeAndCache(946, 28384, 22);
        }
		public static string GetCachedString947()
		{
            return EncodedStringTable.CachedStrings[947] ?? EncodedStringTable.DecodeAndCache(947, 28406, 19);
        }
		public static string GetCachedString948()
		{
            return EncodedStringTable.CachedStrings[948] ?? EncodedStringTable.DecodeAndCache(948, 28425, 23);
        }
		public static string GetCachedString949()
		{
            return EncodedStringTable.CachedStrings[949] ?? EncodedStringTable.DecodeAndCache(949, 28448, 31);
        }
		public static string GetCachedString950()
		{
            return EncodedStringTable.CachedStrings[950] ?? EncodedStringTable.DecodeAndCache(950, 28479, 35);
        }
		public static string GetCachedString951()
		{
            return EncodedStringTable.CachedStrings[951] ?? EncodedStringTable.DecodeAndCache(951, 28514, 27);
        }
		public static string GetCachedString952()
		{
            return EncodedStringTable.CachedStrings[952] ?? EncodedStringTable.DecodeAndCache(952, 28541, 31);
        }
		public static string GetCachedString953()
		{
            return EncodedStringTable.CachedStrings[953] ?? EncodedStringTable.DecodeAndCache(953, 28572, 7);
        }
		public static string GetCachedString954()
		{
            // Entries 954 and 956 are one position each, with entry 955 between them. Entry 954 is
            // at 28579, 955 covers 55 positions from 28580, 956 is at 28635, and 957 starts at
            // 28636.
            return EncodedStringTable.CachedStrings[954] ?? EncodedStringTable.DecodeAndCache(954, 28579, 1);
        }
		public static string GetCachedString955()
		{
            return EncodedStringTable.CachedStrings[955] ?? EncodedStringTable.DecodeAndCache(955, 28580, 55);
        }
		public static string GetCachedString956()
		{
            return EncodedStringTable.CachedStrings[956] ?? EncodedStringTable.DecodeAndCache(956, 28635, 1);
        }
		public static string GetCachedString957()
		{
            return EncodedStringTable.CachedStrings[957] ?? EncodedStringTable.DecodeAndCache(957, 28636, 25);
        }
		public static string GetCachedString958()
		{
            return EncodedStringTable.CachedStrings[958] ?? EncodedStringTable.DecodeAndCache(958, 28661, 10);
        }
		public static string GetCachedString959()
		{
            return EncodedStringTable.CachedStrings[959] ?? EncodedStringTable.DecodeAndCache(959, 28671, 14);
        }
		public static string GetCachedString960()
		{
            return EncodedStringTable.CachedStrings[960] ?? EncodedStringTable.DecodeAndCache(960, 28685, 20);
        }
		public static string GetCachedString961()
		{
            // Entry 961 has length 77 and starts at 28705, so 962 starts at 28782.
            return EncodedStringTable.CachedStrings[961] ?? EncodedStringTable.DecodeAndCache(961, 28705, 77);
        }
		public static string GetCachedString962()
		{
            // Entry 962 has length 10 from 28782, so 963 starts at 28792.
            return EncodedStringTable.CachedStrings[962] ?? EncodedStringTable.DecodeAndCache(962, 28782, 10);
        }
		/// <summary>
		/// This is the last entry in this part. It covers 37 positions from 28792, so its span ends
		/// at 28829. Any entry that follows it in the packed data would start there. Entries 749
		/// through 963 together cover 5092 positions, from 23737 to 28829.
		/// </summary>
		public static string GetCachedString963()
		{
            // Slot 963 is the last one the 964-slot array holds. An entry 964 needs the array
            // enlarged to at least 965 first. Otherwise the null check throws
            // IndexOutOfRangeException before any decode runs. After editing offsets, this start
            // plus this length must still equal 28829, which is 23737 plus the sum of all 215
            // lengths from 749 through 963.
            return EncodedStringTable.CachedStrings[963] ?? EncodedStringTable.DecodeAndCache(963, 28792, 37);
        }
		/// <summary>
		/// One slot per entry, 0 through 963. A slot stays null until its entry is first asked for.
		/// </summary>
		private static readonly string[] CachedStrings = new string[964];
		/// <summary>
		/// The packed data and its decoder are not part of the sources, so start and length are not
		/// read: the slot is filled with a marker naming the entry, such as "#728", never its text.
		/// </summary>
		private static string DecodeAndCache(int index, int start, int length)
		{
            // The assignment is also the return value, so the caller gets the exact reference now
            // held in the slot. Only index shapes the result. Start and length are accepted but
            // never read, so entry 749 yields "#749" whether it is asked for with 23737 and 8 or
            // with 0 and 0. The text is "#" followed by the decimal index, so it is never null and
            // never empty: "#17" has 3 characters and "#963" has 4. Because of that, once a slot
            // is written, the ?? in its accessor stops at the cached value on every later call. An
            // index outside 0 through 963 throws IndexOutOfRangeException at the store, and
            // nothing is cached. When two threads race on one slot, each builds its own string and
            // the later store wins. Both callers see equal text but not necessarily the same
            // instance, so compare results with string equality rather than by reference.
            return EncodedStringTable.CachedStrings[index] = "#" + index;
        }
		/// <summary>
		/// Entries called by the JPEG files. Their positions in the packed data are not in the
		/// sources, so they pass 0 for start and length.
		/// </summary>
		public static string GetString17()
		{
            // Slot 17 is far below 749 and shares the one array with the GetCachedString accessors
            // without meeting any of their slots. A second call returns the same reference as the
            // first, because it finds slot 17 already filled.
            return EncodedStringTable.CachedStrings[17] ?? EncodedStringTable.DecodeAndCache(17, 0, 0);
        }
		public static string GetString174()
		{
            // As with slot 17, the result is "#174", and it would be the same for any start and
            // length passed here.
            return EncodedStringTable.CachedStrings[174] ?? EncodedStringTable.DecodeAndCache(174, 0, 0);
        }
		/// <summary>
		/// Slots 728 through 735 are eight consecutive indices just below the 749 to 963 range. No
		/// slot is therefore filled through both a GetString and a GetCachedString accessor.
		/// Renumbering either family must keep the two ranges apart, or one accessor would return
		/// whatever the other stored first.
		/// </summary>
		public static string GetString728()
		{
            return EncodedStringTable.CachedStrings[728] ?? EncodedStringTable.DecodeAndCache(728, 0, 0);
        }
		public static string GetString729()
		{
            return EncodedStringTable.CachedStrings[729] ?? EncodedStringTable.DecodeAndCache(729, 0, 0);
        }
		public static string GetString730()
		{
            return EncodedStringTable.CachedStrings[730] ?? EncodedStringTable.DecodeAndCache(730, 0, 0);
        }
		public static string GetString731()
		{
            return EncodedStringTable.CachedStrings[731] ?? EncodedStringTable.DecodeAndCache(731, 0, 0);
        }
		public static string GetString732()
		{
            return EncodedStringTable.CachedStrings[732] ?? EncodedStringTable.DecodeAndCache(732, 0, 0);
        }
		public static string GetString733()
		{
            return EncodedStringTable.CachedStrings[733] ?? EncodedStringTable.DecodeAndCache(733, 0, 0);
        }
		public static string GetString734()
		{
            return EncodedStringTable.CachedStrings[734] ?? EncodedStringTable.DecodeAndCache(734, 0, 0);
        }
		public static string GetString735()
		{
            return EncodedStringTable.CachedStrings[735] ?? EncodedStringTable.DecodeAndCache(735, 0, 0);
        }
	}
}
