/*
 * Holds the single-byte protocol codes as constants in four groups. The DL codes are
 * acknowledgements and NAKs plus a ping. The TL codes run 0x01–0x04. The APP codes are command and
 * memory-access codes. The APP_CMD and APP_MEM codes at 0x51–0x57 are result and status codes. The
 * simulator places APP_CMD_SUCCESS in the first byte of a reply frame and the read command in the
 * second. Values must stay distinct within a group, because a byte is matched against them.
 */
namespace VelteVan.Core.Protocol;

public static class Commands
{
	/// <summary>
	/// DL_ACK is 0x11, and the four NAK variants follow consecutively at 0x12–0x15.
	/// </summary>
	public const byte DL_ACK = 0x11;
	public const byte DL_NAK_HDR = 0x12;
	public const byte DL_NAK_DATA = 0x13;
	public const byte DL_NAK_OVF = 0x14;
	public const byte DL_NAK_TIMEOUT = 0x15;

	public const byte TL_POSTED = 0x01;
	public const byte TL_NONPOSTED = 0x02;
	public const byte TL_NP_RETURN = 0x03;
	public const byte TL_STREAMING = 0x04;

	public const byte DL_PING_NOREPLY = 0x21;

	public const byte APP_UNLOCK = 0x30;
	public const byte APP_LOCK = 0x31;
	public const byte APP_MEMRD_SEQ = 0x32;
	public const byte APP_UNLOCK2 = 0x33;
	public const byte APP_MEMWR_SEQ = 0x34;
	public const byte APP_FIRSTUSE = 0x35;
	public const byte APP_FLASH_WR = 0x36;
	public const byte APP_READ_INFO = 0x37;
	public const byte APP_CHANGE_PWD = 0x38;
	public const byte APP_IMMOBILIZER = 0x3A;
	public const byte APP_READ_DEBUG = 0x3D;
	public const byte APP_UPGRADE_MOD = 0x3E;
	public const byte APP_MEM_INFO = 0x40;
	/// <summary>
	/// The memory read codes 0x41–0x45 and the matching write codes 0x49–0x4D differ by 8 for each
	/// kind. For example, APP_MEMRD_1D 0x43 pairs with APP_MEMWR_1D 0x4B.
	/// </summary>
	public const byte APP_MEMRD_2D = 0x41;
	public const byte APP_MEMRD_SUBT = 0x42;
	public const byte APP_MEMRD_1D = 0x43;
	public const byte APP_MEMRD_MISC = 0x44;
	public const byte APP_MEMRD_2D_USER = 0x45;
	public const byte APP_MEMWR_2D = 0x49;
	public const byte APP_MEMWR_SUBT = 0x4A;
	public const byte APP_MEMWR_1D = 0x4B;
	public const byte APP_MEMWR_MISC = 0x4C;
	public const byte APP_MEMWR_2D_USER = 0x4D;
	/// <summary>
	/// The reply status codes, from success at 0x51 through APP_TUNER_LOCK at 0x57.
	/// </summary>
	public const byte APP_CMD_SUCCESS = 0x51;
	public const byte APP_CMD_FAIL = 0x52;
	public const byte APP_CMD_INV = 0x53;
	public const byte APP_MEMADDR_INV = 0x54;
	public const byte APP_MEMLEN_OVF = 0x55;
	public const byte APP_MEMADDR_LOCK = 0x56;
	public const byte APP_TUNER_LOCK = 0x57;
	/// <summary>
	/// The monitoring codes sit at 0x70–0x72, apart from the tuner codes at 0x60–0x65, which are
	/// declared after them.
	/// </summary>
	public const byte APP_MONITORING = 0x70;
	public const byte APP_MON_START = 0x71;
	public const byte APP_MON_STOP = 0x72;
	public const byte APP_UNLOCK_TUNER = 0x60;
	public const byte APP_NEW_PWD_TUNER = 0x61;
	public const byte APP_RST_PWD_TUNER = 0x62;
	public const byte APP_ENCRYPT_READ = 0x63;
	public const byte APP_ENCRYPT_WRITE = 0x64;
	public const byte APP_RESET_SETTINGS = 0x65;
	public const byte APP_ERASE_ALL = 0xF0;
	public const byte APP_LOCKED = 0xFF;
}
