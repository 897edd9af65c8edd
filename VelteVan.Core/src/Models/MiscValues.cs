/*
 * Turns raw ECU read responses into a read-only view of misc configuration bytes. FromPayloads
 * strips the 4-byte header from each response through PayloadBody and keeps the bodies in five
 * arrays: a fixed 136-byte core block, three 12-byte optional blocks, and an extended block whose
 * length is whatever the response carries. Each byte-valued property reads a fixed offset in one
 * of these arrays. Core properties index the array directly, while optional-block properties go
 * through Lf, Lf2, Ao and Ex, which return null when the offset lies past the stored body. A few
 * int properties scale the div100 bytes back to RPM.
 */
using System;

namespace VelteVan.Core.Models;

/// <summary>
/// Raw misc configuration blocks read from the ECU, with a named view of
/// each byte. Optional blocks yield null when the byte is not present.
/// </summary>
public sealed class MiscValues
{
    /// <summary>
    /// Core offsets are read with no bounds check. When FromPayloads gets no core payload, or one
    /// shorter than 140 bytes, Core is empty, and reading this or any other core property throws
    /// IndexOutOfRangeException instead of returning null.
    /// </summary>
    public byte Crank_Teeth => Core[0];
    public byte Crank_Missing_Teeth => Core[1];
    public byte Crank_Detect_Edge => Core[2];
    public byte CrankTooth_Positive_Period_Pct => Core[3];
    public byte CrankTooth_Negative_Period_Pct => Core[4];
    public byte Crank_Timeout_Pct => Core[5];
    public byte Crank_CamSync_Detect_Method => Core[6];
    public byte Crank_CamSync_Detect_Cycle => Core[7];
    /// <summary>
    /// Offset 8 is not named here. Neither are 25, 31, 33, 120 or 126 to 131 further down. Those
    /// bytes stay in Core and can be reached only through the array.
    /// </summary>
    public byte Crank_CamSync_MAP_Detect_Cycle => Core[9];
    public byte Crank_CamSync_Rotation_Tooth => Core[10];
    public byte Crank_CamSync_Num_Fast_Rotations => Core[11];
    /// <summary>
    /// Each div100 field stores RPM divided by 100 in one byte. Only RPM_Limit and the shift-light
    /// pair are converted to RPM in this class; the rest are returned as stored.
    /// </summary>
    public byte RPM_Limit_div100 => Core[12];
    public byte RPM_Limit_Recovery_div100 => Core[13];
    public byte RPM_Limit_Failsafe_div100 => Core[14];
    public byte RPM_Limit_Failsafe_Recovery_div100 => Core[15];
    public byte RPM_Detect_Min_div100 => Core[16];
    public byte RPM_Detect_Min_Recovery_div100 => Core[17];
    public byte RPM_Stall_div100 => Core[18];
    public byte RPM_Stall_Recovery_div100 => Core[19];
    public byte RPM_Decel_Threshold_PerSec_div100 => Core[20];
    public byte RPM_Accel_Threshold_PerSec_div100 => Core[21];
    public byte RPM_Meter_Divider => Core[22];
    /// <summary>
    /// The stored hundreds are scaled back to RPM as an int, so the result can exceed a byte. For
    /// example, a stored 85 gives 8500, and the full byte range maps to 0 through 25500 in steps of
    /// 100.
    /// </summary>
    public int RPM_Limit => RPM_Limit_div100 * 100;
    public byte Fuel_Settings => Core[23];
    public byte Fuel_Max_PW_Mult => Core[24];
    public byte Fuel_Cut_Min_LOAD => Core[26];
    public byte Fuel_Cut_Min_TPS_pct => Core[27];
    public byte Fuel_Cut_Min_RPM_div100 => Core[28];
    public byte Fuel_Cut_Disable_LOAD => Core[29];
    public byte Fuel_Cut_Min_Etemp_degC => Core[30];
    public byte VBAT_Trim_deciV => Core[32];
    public byte O2_Sensor_Sample_Rate_ms => Core[34];
    public byte O2_Sensor_Delay_ms_div5 => Core[35];
    public byte O2_Fuel_Max_Add_Pct => Core[36];
    public byte O2_Fuel_Max_Sub_Pct => Core[37];
    public byte O2_Autotune_Max_RPM_div100 => Core[38];
    public byte O2_Autotune_Min_RPM_div100 => Core[39];
    public byte O2_Autotune_Max_Load => Core[40];
    public byte O2_Autotune_Min_Load => Core[41];
    public byte O2_Autotune_StepUp_Pct => Core[42];
    public byte O2_Autotune_Average_Weight => Core[43];
    public byte O2_Autotune_AFR_x10_Diff => Core[44];
    public byte O2_Autotune_Start_Delay_s => Core[45];
    public byte O2_Autotune_Min_ETemp => Core[46];
    public byte O2_Autotune_Max_ETemp => Core[47];
    public byte TPS_Accel_Threshold_PctPer100ms => Core[48];
    public byte TPS_Decel_Threshold_PctPer100ms => Core[49];
    public byte TPS_Threshold_10ms_sample_gap => Core[50];
    public byte TPS_Accel_Fuel_Adjust_Hold_Time_10ms => Core[51];
    public byte TPS_Accel_Fuel_Adjust_Decay_Time_10ms => Core[52];
    public byte TPS_Accel_Spark_Adjust_Hold_Time_10ms => Core[53];
    public byte TPS_Accel_Spark_Adjust_Decay_Time_10ms => Core[54];
    public byte TPS_Steady_State_Delay_Time_10ms => Core[55];
    public byte MAP_Settings => Core[56];
    public byte MAP_Lo_Hyst_Mult => Core[57];
    public byte MAP_Ref_Temp_DegC => Core[58];
    public byte MAP_Intake_Tooth_End => Core[59];
    public byte MAP_Intake_Num_Teeth => Core[60];
    public byte MAP_Baro_Tooth_End => Core[61];
    public byte MAP_Baro_Num_Teeth => Core[62];
    public byte MAP_Baro_RPM_div100_Limit => Core[63];
    public byte MAP_Baro_TPS_Limit => Core[64];
    public byte MAP_Baro_Static_Delay_10ms => Core[65];
    public byte MAP_Settings2 => Core[66];
    public byte RadFan_On_Temp_DegC => Core[67];
    public byte RadFan_Off_Temp_DegC => Core[68];
    public byte Etemp_Overheat_On_Temp_DegC => Core[69];
    public byte Etemp_Overheat_Off_Temp_DegC => Core[70];
    public byte Etemp_Sensor_Error_Temp => Core[71];
    public byte Bluetooth_PowerOn_Timeout_s => Core[72];
    public byte MC33814_Init_Delay_10ms => Core[73];
    public byte MC33814_Tacho_Control => Core[74];
    public byte MC33814_VRS_Misc_Params => Core[75];
    public byte MC33814_Cfg_VRS_Manual_Control => Core[76];
    public byte MC33814_Ctrl_VRS_Conditioner => Core[77];
    public byte Fuel_Pump_Timeout_100ms => Core[78];
    public byte Idle_Solenoid_Off_Tooth => Core[79];
    public byte Idle_Solenoid_Reset_RPM_div100 => Core[80];
    public byte Idle_Solenoid_Step_Down => Core[81];
    public byte Idle_Solenoid_PID_Kp => Core[82];
    public byte Idle_Solenoid_Min_Open_Angle_deg => Core[83];
    public byte ShiftBoss_Enable => Core[84];
    public byte ShiftBoss_Fuel_Cut_ms => Core[85];
    public byte ShiftBoss_Spark_Cut_ms => Core[86];
    public byte ShiftBoss_Spark_Retard_ms => Core[87];
    public byte ShiftBoss_Spark_Retard_deg => Core[88];
    public byte ShiftBoss_Interval_Time_10ms => Core[89];
    public byte ShiftBoss_Min_RPM_div100 => Core[90];
    public byte ShiftBoss_Input_Active_High => Core[91];
    public byte ShiftBoss_Input_Debounce_ms => Core[92];
    public byte ShiftBoss_Autotrigger_RPM_div100 => Core[93];
    public byte Load_Primary_Select => Core[94];
    public byte Load_Fuel_PulseWidth1_Select => Core[95];
    public byte Load_Spark_Angle1_Select => Core[96];
    public byte Load_AFR_Target1_Select => Core[97];
    public byte Load_Fuel_Angle2D_Select => Core[98];
    public byte Load_Fuel_PulseWidth_Adjust1_Select => Core[99];
    public byte Load_Spark_Angle_Adjust1_Select => Core[100];
    public byte VBAT_Min_deciV => Core[101];
    public byte VBAT_Max_deciV => Core[102];
    public byte O2_Sensor_Present => Core[103];
    public byte VDS_Present => Core[104];
    public byte TPS_Accel_Taper_Start_RPM_div100 => Core[105];
    public byte TPS_Accel_Taper_End_RPM_div100 => Core[106];
    public byte Error_Check_Startup_Delay => Core[107];
    public byte ErrorLog_Recording_Delay => Core[108];
    public byte ShiftLight_On_RPM_div100 => Core[109];
    public byte ShiftLight_Off_RPM_div100 => Core[110];
    public byte ShiftLight_Output_Select => Core[111];
    public byte MC33814_Lamp_Config => Core[112];
    public byte MC33814_O2H_Config => Core[113];
    public byte VBAT_Longterm_Min_DeciV => Core[114];
    public byte ErrorLog_MC33814_Mask_Lo => Core[115];
    public byte ErrorLog_MC33814_Mask_Hi => Core[116];
    public byte ErrorLog_MC33814_EngineOff_Enable => Core[117];
    public byte ErrorLog_MC33814_OL_Hysteresis => Core[118];
    public byte ErrorLog_MC33814_Killswitch_Mask => Core[119];
    public byte TPS_Accel_Fuel_TempComp => Core[121];
    public byte TPS_Accel_Threshold_Fast_PctPer100ms => Core[122];
    public byte TPS_Decel_Fuel_Adjust_Pct => Core[123];
    public byte TPS_Accel_Modifier_Cyclecount => Core[124];
    public byte TPS_Accel_Threshold_SuperFast_PctPer100ms => Core[125];
    public byte Start_Fuel_Enrichment_Decay_100ms => Core[132];
    public byte TPS_Accel_Recursive_Accel => Core[133];
    public byte Idle_Solenoid_Reset_Timeout_100ms => Core[134];
    public byte Speed_Adjust_Percent => Core[135];
    /// <summary>
    /// This uses the same scaling as RPM_Limit: a stored 95 gives 9500. The off point below is
    /// derived the same way from offset 110.
    /// </summary>
    public int ShiftLight_On_RPM => ShiftLight_On_RPM_div100 * 100;
    public int ShiftLight_Off_RPM => ShiftLight_Off_RPM_div100 * 100;

    /// <summary>
    /// These are null when the launch-fuel response was missing or shorter than 16 bytes, because
    /// PayloadBody then leaves the block empty. Otherwise offsets 0 to 5 of its 12-byte body are
    /// read, so all six are present together or absent together.
    /// </summary>
    public byte? Fuel_Ref_Angle_Hi => Lf(0);
    public byte? LaunchBoss_Speed_End_kph => Lf(1);
    public byte? LaunchBoss_Settings2 => Lf(2);
    public byte? RadFan_Settings => Lf(3);
    public byte? RadFan_PWM_Width_100ms => Lf(4);
    public byte? Fuel2_Ref_Angle_Hi => Lf(5);
    /// <summary>
    /// Only offset 11 of the second launch-fuel block is exposed. It is null unless that block was
    /// supplied with at least 16 bytes.
    /// </summary>
    public byte? LaunchBoss_RPM_Persec_Up_Rate_div100 => Lf2(11);

    /// <summary>
    /// The aux-output block follows the same all-or-nothing rule. Offsets 0 to 8 of a 12-byte body
    /// are read, or each property is null when the response is absent or too short.
    /// </summary>
    public byte? AuxOut_Control => Ao(0);
    public byte? AuxOut_Control2 => Ao(1);
    public byte? RadFan_On_Temp_NOS_RPM => Ao(2);
    public byte? RadFan_Off_Temp_NOS_TPS => Ao(3);
    public byte? NOS_Speed => Ao(4);
    public byte? AuxOut_Ref_Value2_Off => Ao(5);
    public byte? AuxOut_Delay1_10ms => Ao(6);
    public byte? AuxOut_Delay2_10ms => Ao(7);
    public byte? Idle_Threshold_TPS => Ao(8);

    /// <summary>
    /// The control byte is accepted as a mode index only in the range 0 to 3. A stored 2 yields 2,
    /// a stored 7 yields null, and a missing aux-output block also yields null, so a non-null
    /// result is always between 0 and 3.
    /// </summary>
    public int? AuxOut_Mode_Index => AuxOut_Control is byte mode && mode <= 3 ? mode : null;

    /// <summary>
    /// Unlike the fixed-size blocks, the extended block can be partly present. Ex returns a value
    /// for any offset below the body length the response carried and null past it. For example, a
    /// 41-byte body fills offsets 0 to 40 and leaves every later property null.
    /// </summary>
    public byte? Spark_Dwell_Reduction_10us => Ex(0);
    public byte? Spark_Dwell_Min_Deg => Ex(1);
    public byte? Spark_Dwell_Max_Deg_div4 => Ex(2);
    public byte? Spark_Dwell_Reserved1 => Ex(3);
    public byte? Crank_MissingTooth2_Pos_Period_Mult => Ex(4);
    public byte? Crank_MissingTooth2_Neg_Period_Mult => Ex(5);
    public byte? Crank_MissingTooth_Pos_Period_Mult => Ex(6);
    public byte? Crank_MissingTooth_Neg_Period_Mult => Ex(7);
    public byte? VRS_Threshold_Lo_RPM_div100 => Ex(8);
    public byte? VRS_Threshold_Hi_RPM_div100 => Ex(9);
    public byte? Spark_Cut_Retard1_RPM_Gap_div100 => Ex(10);
    public byte? Spark_Cut_Retard2_RPM_Gap_div100 => Ex(11);
    public byte? Spark_Cut_Retard1 => Ex(12);
    public byte? Spark_Cut_Retard2 => Ex(13);
    public byte? CrankTooth_Pos_Period_Mult_Run => Ex(14);
    public byte? CrankTooth_Neg_Period_Mult_Run => Ex(15);
    public byte? Gear_Ratio_Hysteresis_Count => Ex(16);
    public byte? Gear_Ratio_min_RPM_div100 => Ex(17);
    public byte? TC_Settings1 => Ex(18);
    public byte? TC_Settings2 => Ex(19);
    public byte? TC_Rpm_Min_div100 => Ex(20);
    public byte? TC_Rpm_Max_div100 => Ex(21);
    public byte? TC_TPS_Min => Ex(22);
    public byte? TC_TPS_Max => Ex(23);
    public byte? TC_Speed_Min => Ex(24);
    public byte? TC_Speed_Max => Ex(25);
    public byte? TC_Consecutive_Error_Trigger => Ex(26);
    public byte? TC_Retard_Off_Ramp_deg_per100ms => Ex(27);
    public byte? TC_Table_Input_Selection => Ex(28);
    public byte? TC_Sample_Rate_ms => Ex(29);
    public byte? TC_Speed_Tooth_Skip => Ex(30);
    public byte? TC_Tooth_Average_Count => Ex(31);
    public byte? TC_Tooth_Compare_Count => Ex(32);
    public byte? TC_Gear_Max => Ex(33);
    public byte? TC_Button_Modes => Ex(34);
    public byte? TC_Button_Sensitivity_Modifier => Ex(35);
    public byte? TC_Button_Delay_100ms => Ex(36);
    public byte? TC_Tooth_Undriven_Count => Ex(37);
    public byte? TC_Reserved6 => Ex(38);
    public byte? Offthrottle_Threshold_TPS => Ex(39);
    public byte? Idle_Rumble_Min_Rpm_div100 => Ex(40);
    /// <summary>
    /// Offset 41 is the first past a 41-byte extended body, which is the length ExtendedLengthFor
    /// gives for single-cylinder and unrecognised variants. From here on, values appear only with a
    /// longer response.
    /// </summary>
    public byte? Speed_Settings1 => Ex(41);
    public byte? ISM_Settings1 => Ex(42);
    public byte? ISM_Startup_Delay_10ms => Ex(43);
    public byte? ISM_Max_Steps_Lo => Ex(44);
    public byte? ISM_Max_Steps_Hi => Ex(45);
    public byte? ISM_CR0_Init => Ex(46);
    public byte? ISM_CR1_Init => Ex(47);
    public byte? ISM_CR2_Init => Ex(48);
    public byte? ISM_Test_Step_Lo => Ex(49);
    public byte? ISM_Test_Step_Hi => Ex(50);
    public byte? ISM_Off_Delay_10ms => Ex(51);
    public byte? ISM_Max_Open_Steps_Per_Cycle => Ex(52);
    public byte? ISM_Max_Close_Steps_Per_Cycle => Ex(53);
    public byte? ISM_CR0_Run => Ex(54);
    public byte? ISM_CR0_Hold => Ex(55);
    public byte? ISM_Calibrate_Overshoot_Steps => Ex(56);
    public byte? ISM_PID_Delay_5ms => Ex(57);
    public byte? ISM_PID_Kp_lo => Ex(58);
    public byte? ISM_PID_Kp_hi => Ex(59);
    public byte? ISM_PID_Ki_lo => Ex(60);
    public byte? ISM_PID_Ki_hi => Ex(61);
    public byte? ISM_PID_Kd_lo => Ex(62);
    public byte? ISM_PID_Kd_hi => Ex(63);
    public byte? ISM_PID_Error_Threshold => Ex(64);
    public byte? ISM_PID_Config => Ex(65);
    public byte? ISM_Start_Boost_Step_raw => Ex(66);
    public byte? ISM_Stall_Boost_Step_raw => Ex(67);
    public byte? ISM_Start_Boost_Step_Delay_100ms => Ex(68);
    public byte? ISM_Stall_Boost_Step_Delay_100ms => Ex(69);
    public byte? ISM_Stall_Boost_RPM_div100 => Ex(70);
    public byte? ISM_Boost_Step_Mult => Ex(71);
    public byte? ISM_PID_Gain_Mult => Ex(72);
    public byte? ISM_PID_Gain_Div_ShiftRight => Ex(73);
    public byte? ISM_PID_RPM_Rampdown_Rate => Ex(74);
    public byte? ISM_Rsvd22 => Ex(75);
    public byte? AIS_Settings1 => Ex(76);
    public byte? AIS_Settings2 => Ex(77);
    public byte? AIS_RPM_Threshold1 => Ex(78);
    public byte? AIS_TPS_Threshold1 => Ex(79);
    public byte? AIS_RPM_Threshold2 => Ex(80);
    public byte? AIS_TPS_Threshold2 => Ex(81);
    public byte? AIS_RPM_Threshold3 => Ex(82);
    public byte? AIS_TPS_Threshold3 => Ex(83);
    public byte? AIS_Delay1_10ms => Ex(84);
    public byte? AIS_Settings10 => Ex(85);
    public byte? ETEMP_Sensor_Sample_Rate_ms => Ex(86);
    public byte? IAT_Sensor_Sample_Rate_ms => Ex(87);
    public byte? O2Heater_Settings1 => Ex(88);
    public byte? O2Heater_Settings2 => Ex(89);
    public byte? O2Heater_Delay1_10ms => Ex(90);
    public byte? O2Heater_Settings4 => Ex(91);
    public byte? O2Heater_Settings5 => Ex(92);
    public byte? O2Heater_Settings6 => Ex(93);
    public byte? ShiftBoss_Spark_RampDown_ms => Ex(94);
    public byte? ShiftBoss_Spark_RampUp_ms => Ex(95);
    public byte? VBAT_UVReset_DeciV => Ex(96);
    public byte? O2Heater_Settings10 => Ex(97);
    public byte? LaunchBoss_Settings3 => Ex(98);
    public byte? LaunchBoss_RPM_Limit_Fixed_div100 => Ex(99);
    public byte? O2_Autotune_Settings2 => Ex(100);
    public byte? O2_Autotune_Cylinder_Correct => Ex(101);
    public byte? O2_Autotune_Cylinder_Write => Ex(102);
    public byte? O2_Autotune_Settings5 => Ex(103);
    public byte? VRS_Settings1 => Ex(104);
    public byte? MC33814_VRS_MaxVolt_Val => Ex(105);
    public byte? MC33814_Relay1_Config => Ex(106);
    public byte? MC33814_Relay2_Config => Ex(107);
    public byte? MCU_Tacho_Settings1 => Ex(108);
    public byte? MCU_Tacho_Divider => Ex(109);
    public byte? MCU_Tacho_Settings3 => Ex(110);
    public byte? MCU_Tacho_Settings4 => Ex(111);
    public byte? Meter_Speed_Mult => Ex(112);
    public byte? Meter_Speed_Div => Ex(113);
    public byte? Meter_Speed_Test => Ex(114);
    /// <summary>
    /// Offset 115 is the first past the 115-byte two-cylinder length, so this and every later
    /// property need a longer extended body.
    /// </summary>
    public byte? Meter_FC_Mult => Ex(115);
    public byte? VVA_Settings1 => Ex(116);
    public byte? VVA_Settings2 => Ex(117);
    public byte? VVA_Settings3 => Ex(118);
    public byte? VVA_Settings4 => Ex(119);
    public byte? VVA_Etemp_HiVal => Ex(120);
    public byte? VVA_Etemp_LoVal => Ex(121);
    public byte? VVA_EngineOn_Delay1_100ms => Ex(122);
    public byte? VVA_EngineOn_Delay2_10ms => Ex(123);
    public byte? VVA_On_RPM_div100 => Ex(124);
    public byte? VVA_Off_RPM_div100 => Ex(125);
    public byte? VVA_On_TPS_pct => Ex(126);
    public byte? VVA_Off_TPS_pct => Ex(127);
    public byte? VVA_On_Stage1_PWM_Pct => Ex(128);
    public byte? VVA_On_Stage1_Delay_10ms => Ex(129);
    public byte? VVA_On_Stage2_PWM_Pct => Ex(130);
    public byte? VVA_On_Stage2_Delay_10ms => Ex(131);
    public byte? VVA_On_Stage3_PWM_Pct => Ex(132);
    public byte? VVA_On_Stage3_Delay_10ms => Ex(133);
    public byte? VVA_On_Stage4_PWM_Pct => Ex(134);
    public byte? VVA_On_Stage4_Delay_10ms => Ex(135);
    public byte? VVA_On_TableSwap_Delay_ms_lo => Ex(136);
    public byte? VVA_On_TableSwap_Delay_ms_hi => Ex(137);
    public byte? VVA_Off_TableSwap_Delay_ms_lo => Ex(138);
    public byte? VVA_Off_TableSwap_Delay_ms_hi => Ex(139);
    public byte? VVA_On_Tooth => Ex(140);
    public byte? VVA_Off_Tooth => Ex(141);
    public byte? VVA_HiSide_Toggle_Gap_Rpm_div100 => Ex(142);
    public byte? VVA_ErrorCheck_Delay_10ms => Ex(143);
    public byte? VVA_Rsvd9 => Ex(144);
    public byte? VVA_Rsvd10 => Ex(145);
    public byte? VVA_Rsvd11 => Ex(146);
    public byte? VVA_Rsvd12 => Ex(147);
    public byte? MAP_Error_Value_Fixed => Ex(148);
    public byte? TPS_Error_Value_Fixed => Ex(149);
    /// <summary>
    /// Offset 150 is the last one covered by the 151-byte length. Mode_Switch_Settings at 151
    /// resolves only if the extended response carries at least 156 bytes in total.
    /// </summary>
    public byte? Digital_Input_Mask => Ex(150);
    public byte? Mode_Switch_Settings => Ex(151);

    /// <summary>Builds the model from the raw read responses; each payload
    /// carries a 4-byte header ahead of its data.</summary>
    public static MiscValues FromPayloads(
        byte[] corePayload,
        byte[] launchFuelPayload = null,
        byte[] launchFuel2Payload = null,
        byte[] auxOutPayload = null,
        byte[] extendedPayload = null)
    {
        // The extended body takes every byte after the header, so its length comes from the
        // response itself. Math.Max keeps it at zero for responses of 4 bytes or fewer. For
        // example, a 155-byte response gives 151 bytes, enough for Ex(0) through Ex(150).
        int extendedLength = extendedPayload != null ? Math.Max(0, extendedPayload.Length - 4) : 0;
        // Each block is copied into a new array, so the model shares no storage with the caller's
        // buffers. A core payload under 140 bytes leaves Core empty instead of keeping the
        // 136-byte zero default. Each 12-byte block likewise needs at least 16 bytes or ends up
        // empty, and any bytes past the expected size are dropped.
        return new MiscValues
        {
            Core = PayloadBody(corePayload, 136),
            LaunchFuel = PayloadBody(launchFuelPayload, 12),
            LaunchFuel2 = PayloadBody(launchFuel2Payload, 12),
            AuxOut = PayloadBody(auxOutPayload, 12),
            Extended = extendedPayload != null && extendedLength > 0
                ? PayloadBody(extendedPayload, extendedLength)
                : Array.Empty<byte>(),
        };
    }

    /// <summary>
    /// Maps a variant to an extended body length: 41 for single-cylinder, 115 for two-cylinder, 151
    /// for the R15 two-cylinder variant, and 41 for any other value, including values outside the
    /// enum. FromPayloads does not consult this; the stored length always comes from the response.
    /// </summary>
    public static byte ExtendedLengthFor(EcuVariant variant) => variant switch
    {
        EcuVariant.SingleCylinder => 41,
        EcuVariant.TwoCylinder => 115,
        EcuVariant.TwoCylinderR15 => 151,
        _ => 41,
    };

    /// <summary>
    /// Each of these four helpers returns null for an offset at or past its block's length. That
    /// covers both a missing block, whose length is 0, and a short extended body. The properties
    /// above only ever pass non-negative offsets.
    /// </summary>
    private byte? Lf(int i) => i >= LaunchFuel.Length ? null : LaunchFuel[i];

    private byte? Lf2(int i) => i >= LaunchFuel2.Length ? null : LaunchFuel2[i];

    private byte? Ao(int i) => i >= AuxOut.Length ? null : AuxOut[i];

    private byte? Ex(int i) => i >= Extended.Length ? null : Extended[i];

    /// <summary>
    /// Defaults to 136 zero bytes, so an instance built without FromPayloads reads zero from every
    /// core property. FromPayloads always replaces it, possibly with an empty array.
    /// </summary>
    public byte[] Core { get; init; } = new byte[136];

    /// <summary>
    /// Holds either a 12-byte body or an empty array, never a partial block, because PayloadBody
    /// copies all or nothing.
    /// </summary>
    public byte[] LaunchFuel { get; init; } = Array.Empty<byte>();

    public byte[] LaunchFuel2 { get; init; } = Array.Empty<byte>();

    public byte[] AuxOut { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Its length varies with the response, and Ex treats every offset at or beyond it as absent.
    /// </summary>
    public byte[] Extended { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Copies exactly size bytes starting right after the 4-byte header. For example, a 140-byte
    /// payload with size 136 yields bytes 4 through 139, while a 139-byte payload yields an empty
    /// array rather than a partial one.
    /// </summary>
    internal static byte[] PayloadBody(byte[] payload, int size)
    {
        // Null and truncated payloads are handled alike, with no exception. Callers can detect
        // absence only from the empty result.
        if (payload == null || payload.Length < 4 + size)
            return Array.Empty<byte>();
        byte[] body = new byte[size];
        // Source offset 4 skips the header. Buffer.BlockCopy counts in bytes, and on byte arrays
        // that equals the element count, so size serves as both.
        Buffer.BlockCopy(payload, 4, body, 0, size);
        return body;
    }
}
