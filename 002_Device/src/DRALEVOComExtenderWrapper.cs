/*
 * Declares stdcall P/Invoke signatures into the native DRALEVOComExtender.dll, with no managed
 * logic of its own. A device is opened by port number to get a UInt32 handle, which later calls
 * other than CCM_GetLastError take as their first argument until CCM_CloseDevice is given it.
 * Parameters are read and written by index, with one function per primitive type plus byte-buffer
 * variants for strings and arrays. Further calls trigger device functions, erase and write flash
 * sectors, and exchange raw protocol frames. Every function except CCM_CloseDevice returns a
 * UInt32 whose meaning is defined by the native library.
 */
using System;
using System.Runtime.InteropServices;

namespace Device
{
   public class DRALEVOComExtenderWrapper
   {
      /// <summary>
      /// The returned handle is passed straight back to the caller; nothing here checks whether it
      /// denotes a usable device.
      /// </summary>
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_OpenDevice(Int32 portNumber);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static void CCM_CloseDevice(UInt32 handle);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_GetLastError();

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_RebootDevice(UInt32 handle);

      // Parameter read functions
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterInt8(UInt32 handle, Int32 paramIndex, out SByte paramValue);

      /// <summary>
      /// Each typed reader marshals its out argument as a pointer to a value of the matching width,
      /// here one unsigned byte. This side does not stop a caller from using a reader whose width
      /// differs from the parameter's type on the device.
      /// </summary>
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterUInt8(UInt32 handle, Int32 paramIndex, out Byte paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterInt16(UInt32 handle, Int32 paramIndex, out Int16 paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterUInt16(UInt32 handle, Int32 paramIndex, out UInt16 paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterInt32(UInt32 handle, Int32 paramIndex, out Int32 paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterUInt32(UInt32 handle, Int32 paramIndex, out UInt32 paramValue);

      /// <summary>
      /// Single and Double map to 4- and 8-byte IEEE values. These declarations name the handle
      /// hDevice, but it is the same handle the other functions call handle.
      /// </summary>
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterFloat(UInt32 hDevice, Int32 paramIndex, out Single paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterDouble(UInt32 hDevice, Int32 paramIndex, out Double paramValue);

      /// <summary>
      /// No length is passed, so the caller's array must already be large enough for whatever the
      /// native side writes. A byte array is passed as a pointer to its first element, so the
      /// native side can fill it in place.
      /// </summary>
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterString(UInt32 hDevice, Int32 paramIndex, Byte[] paramValue);

      /// <summary>
      /// Unlike the string variant, this passes paramSize alongside the buffer; it should not
      /// exceed paramValue.Length.
      /// </summary>
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadParameterArray(UInt32 hDevice, Int32 paramIndex, Byte[] paramValue, Int32 paramSize);

      // Parameter write functions
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterInt8(UInt32 handle, Int32 paramIndex, SByte paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterUInt8(UInt32 handle, Int32 paramIndex, Byte paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterInt16(UInt32 handle, Int32 paramIndex, Int16 paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterUInt16(UInt32 handle, Int32 paramIndex, UInt16 paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterInt32(UInt32 handle, Int32 paramIndex, Int32 paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterUInt32(UInt32 handle, Int32 paramIndex, UInt32 paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterFloat(UInt32 hDevice, Int32 paramIndex, Single paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterDouble(UInt32 hDevice, Int32 paramIndex, Double paramValue);

      /// <summary>
      /// Unlike CCM_WriteParameterArray, this takes no size argument alongside the buffer.
      /// </summary>
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterString(UInt32 hDevice, Int32 paramIndex, Byte[] paramValue);

      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteParameterArray(UInt32 hDevice, Int32 paramIndex, Byte[] paramValue, Int32 paramSize);

      // Function trigger functions
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_TriggerFunction(UInt32 hDevice, Int32 functionId);

      /// <summary>
      /// Takes a sector number, not a byte address. With 0x4000-byte sectors, byte address 0x20000
      /// would be sector 0x20000 / 0x4000 = 8.
      /// </summary>
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_EraseFlashSector(UInt32 hDevice, UInt32 sectorNumber);

      /// <summary>
      /// Writes dataSize bytes from data, starting at offset within the given sector. Nothing here
      /// checks that dataSize fits in data or that offset plus dataSize stays within the sector.
      /// </summary>
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_WriteFlashSector(UInt32 hDevice, UInt32 sectorNumber, UInt32 offset, UInt32 dataSize, Byte[] data);

      /// <summary>
      /// frameCount and dataSize are passed by ref, so the native side sees the values set before
      /// the call and can overwrite them. Reread both after the call instead of assuming they are
      /// unchanged.
      /// </summary>
      [DllImport("DRALEVOComExtender.dll", CallingConvention = CallingConvention.StdCall)]
      public extern static UInt32 CCM_ReadWriteRawData(UInt32 hDevice, UInt32 protocolId, ref Int32 frameCount, Byte[] buffer, ref Int32 dataSize);
   }
}
