/*
 * Writes a CodeMeter remote activation request file to the user's desktop when no currently valid
 * license is found. Main runs GenerateRaC, which opens the local subsystem and checks boxes with
 * licenseIsValid. Only if no box passes does it list activation-capable boxes and open each one.
 * Where a box's activation license matches the expected product ID pair, it writes the remote
 * context file and reports the outcome in a message box. ApplyTemplate separately passes a
 * template file's bytes to the license control call.
 */
using System;
using CodeMeter;
using System.IO;
using System.Windows.Forms;

namespace GenerateLicenseActivationRequest
{
    class Program
    {
        /// <summary>
        /// Firm code list passed whole to CmGetRemoteContext; licenseIsValid uses only its first
        /// element when opening entries.
        /// </summary>
        private static uint[] ulFirmCodes = new uint[] { 5000196 };
        /// <summary>
        /// Each product code is opened separately on a box in licenseIsValid, and all of them must
        /// pass for the box to count as valid.
        /// </summary>
        private static uint[] ulProductCodes = new uint[] { 600, 601 };

        /// <summary>
        /// Major and minor ID pair that isActLicense matches against a box's activation license
        /// info; the major part is compared after upper-casing.
        /// </summary>
        private static string PidMajor = "CFAP";
        private static uint PidMinor = 1;

        /// <summary>
        /// ID pair marking a trial license; a trial entry makes licenseIsValid return false.
        /// </summary>
        private static string PidTrialMajor = "CFAT";
        private static uint PidTrialMinor = 1;

        static void Main(string[] args)
        {
            GenerateRaC();
        }

        private static string getDesktopDirectory()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
        }

        /// <summary>
        /// Returns true only when the file exists, the subsystem opens and the control call accepts
        /// the bytes; every other path returns false.
        /// </summary>
        private static bool ApplyTemplate(string templateFile)
        {
            bool result = false;
            if (File.Exists(templateFile))
            {
                CodeMeter.Api cmApi = new Api();

                CodeMeter.CmAccess2 access2 = new CmAccess2();
                access2.Ctrl |= CodeMeter.CmAccess.Option.Subsystem;
                CodeMeter.HCMSysEntry hsys = cmApi.CmAccess2(CodeMeter.CmAccessOption.Local, access2);

                if (hsys != null)
                {
                    FileStream fileStream = new FileStream(templateFile, FileMode.Open);
                    Byte[] tByte = new Byte[fileStream.Length];
                    // Reads the whole file one byte at a time into a buffer sized from the stream
                    // length.
                    for (int i = 0; i < fileStream.Length; i++)
                    {
                        tByte[i] = (Byte)fileStream.ReadByte();
                    }
                    fileStream.Close();

                    // The raw template bytes go to the license control call with the legacy RAU
                    // option, and its boolean answer becomes the result.
                    if (cmApi.CmActLicenseControl(hsys, CodeMeter.CmActLicenseControlOption.CMACT_CONTROL_LEGACY_RAU, tByte) == true)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                    // Releases the subsystem handle on both the success and failure paths of the
                    // control call.
                    cmApi.CmRelease(hsys);
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }
            return result;
        }

        private static bool GenerateRaC()
        {
            bool result = false;

            bool validLicenseFound = false;

            CodeMeter.Api cmApi = new Api();

            CodeMeter.CmAccess2 access2 = new CmAccess2();
            // With the Subsystem flag set, the handle opened here is used for box enumeration
            // rather than for a specific license entry.
            access2.Ctrl |= CodeMeter.CmAccess.Option.Subsystem;
            CodeMeter.HCMSysEntry hsys = cmApi.CmAccess2(CodeMeter.CmAccessOption.Local, access2);

            if (hsys != null)
            {
                //Test to see if a valid activation has already been applied
                CodeMeter.CmBoxInfo[] boxes = cmApi.CmGetBoxes(hsys, CodeMeter.CmGetBoxesOption.AllPorts);

                if (boxes != null)
                {
                    // After one box is found valid, the flag skips licenseIsValid for the
                    // remaining boxes, so later boxes are never opened.
                    foreach (CodeMeter.CmBoxInfo box in boxes)
                    {
                        if (validLicenseFound == false)
                        {
                            validLicenseFound = licenseIsValid(cmApi, box);
                        }
                    }

                    if (validLicenseFound == true)
                    {
                        result = true;
                    }
                    else
                    {
                        // Reached only when no box held a valid license; the Act option lists the
                        // boxes that can take an activation.
                        boxes = cmApi.CmGetBoxes(hsys, CodeMeter.CmGetBoxesOption.Act);
                        if (boxes != null)
                        {
                            foreach (CodeMeter.CmBoxInfo box in boxes)
                            {
                                cmApi.CmRelease(hsys);
                                access2 = new CmAccess2();
                                // Force together with the box mask and serial number opens this
                                // specific box instead of searching by firm or product code.
                                access2.Ctrl |= CodeMeter.CmAccess.Option.Force;
                                access2.BoxMask = box.BoxMask;
                                access2.SerialNumber = box.SerialNumber;
                                CodeMeter.HCMSysEntry hbx = cmApi.CmAccess2(CodeMeter.CmAccessOption.Local, access2);
                                if (hbx != null)
                                {
                                    // Boxes whose activation license does not carry the expected
                                    // ID pair are skipped without writing a file or showing a
                                    // message.
                                    if (isActLicense(cmApi, hbx) == true)
                                    {
                                        // RaC is the remote context.  
                                        string RaC = Path.Combine(getDesktopDirectory(), "Dark Energy For Adobe License Activation Request.WibuCmRaC");
                                        // Writes the request for the configured firm codes to the
                                        // fixed desktop path; a later matching box writes to the
                                        // same path.
                                        result = cmApi.CmGetRemoteContext(hbx, RaC, 0, ulFirmCodes);
                                        if (result)
                                        {
                                            MessageBox.Show("A license activation request has been placed on your desktop.  Please email this file and your order receipt (which was emailed to you) to support@vendor.example in order to activate your license.");
                                        }
                                        else
                                        {
                                            MessageBox.Show("Failed to generate License Activation Request: " + (cmApi.CmGetLastErrorText()));
                                        }
                                    }
                                    cmApi.CmRelease(hbx);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Shown when box enumeration returns null; if the subsystem handle itself was
                    // null, no message appears and false is returned.
                    MessageBox.Show("Could not access CodeMeter subsystem: " + (cmApi.CmGetLastErrorText()));
                }
            }
            cmApi.CmRelease(hsys);
            return result;
        }

        private static bool isActLicense(CodeMeter.Api cmApi, CodeMeter.HCMSysEntry hbx)
        {
            bool found = false;
            CodeMeter.CmActLicenseInfo pActLicenseInfo = (CodeMeter.CmActLicenseInfo)cmApi.CmGetInfo(hbx, CodeMeter.CmGetInfoOption.ActLicenseInfo);
            if (pActLicenseInfo != null)
            {
                // A null ProductIdMajor would throw here; otherwise, for example, "cfap" with
                // minor 1 matches.
                found = ((pActLicenseInfo.ProductIdMajor.ToUpper().Equals(PidMajor)) && (pActLicenseInfo.ProductIdMinor == PidMinor));
            }
            return found;
        }

        private static bool isTrialLicense(CodeMeter.Api cmApi, CodeMeter.HCMSysEntry hbx)
        {
            bool found = false;
            CodeMeter.CmActLicenseInfo pActLicenseInfo = (CodeMeter.CmActLicenseInfo)cmApi.CmGetInfo(hbx, CodeMeter.CmGetInfoOption.ActLicenseInfo);
            if (pActLicenseInfo != null)
            {
                found = ((pActLicenseInfo.ProductIdMajor.ToUpper().Equals(PidTrialMajor)) && (pActLicenseInfo.ProductIdMinor == PidTrialMinor));
            }
            return found;
        }

        private static bool licenseIsValid(CodeMeter.Api cmApi, CodeMeter.CmBoxInfo bx)
        {
            // Starts true, so each product code can only clear it, and a false result stays false
            // for the rest of the loop.
            bool valid = true;

            CodeMeter.CmAccess2 access2;
            CodeMeter.HCMSysEntry hbx;

            foreach (uint productCode in ulProductCodes)
            {
                access2 = new CmAccess2();
                access2.Ctrl |= CodeMeter.CmAccess.Option.Force;
                access2.BoxMask = bx.BoxMask;
                access2.SerialNumber = bx.SerialNumber;
                // Each product code is checked under the first firm code only.
                access2.FirmCode = ulFirmCodes[0];
                access2.ProductCode = productCode;
                hbx = cmApi.CmAccess2(CodeMeter.CmAccessOption.Local, access2);
                if (hbx != null)
                {
                    // A trial entry sets valid to false for the box, whatever its dates are.
                    if (isTrialLicense(cmApi, hbx) == false)
                    {

                        CodeMeter.CmBoxEntry boxEntry = (CodeMeter.CmBoxEntry)cmApi.CmGetInfo(hbx, CodeMeter.CmGetInfoOption.EntryInfo);
                        CodeMeter.CmBoxTime boxTime = (CodeMeter.CmBoxTime)cmApi.CmGetInfo(hbx, CodeMeter.CmGetInfoOption.BoxTime);

                        // The time check runs only while valid is still true and both info objects
                        // were returned; a missing one leaves valid unchanged.
                        if ((valid == true) && (boxEntry != null) && (boxTime != null))
                        {
                            uint start = boxEntry.ActivationTime.SecondsSince01_01_2000;
                            uint timeNow = boxTime.BoxTime.SecondsSince01_01_2000;
                            uint end = boxEntry.ExpirationTime.SecondsSince01_01_2000;

                            // The window includes both ends: with start 100, end 200 and box time
                            // 150 the entry is valid, while box time 250 or 99 makes it invalid.
                            valid = (start <= timeNow && timeNow <= end);
                        }

                    }
                    else
                    {
                        valid = false;
                    }
                }
            }
            return valid;
        }
    }
}
