/*
 * Computes which workflow steps an approval folder may move to next and moves a folder forward to
 * a chosen step. GetNextSteps loads the folder's steps and its last back step, and collects the
 * steps a user canceled. The action then picks the result: CRS and LEVEL3 each return one fixed
 * step. NEXT offers again those canceled steps that pass authority and order checks (with
 * IsStepBetweenActiveAndBack for the risk chain), adds the workflow's pending next step, and falls
 * back to a routing table keyed by active step and authority when nothing qualified.
 * JumpToNextNextStep runs inside a workflow-database transaction: it removes every step between
 * the active step and the target, moves the folder on, and runs the business-to-risk transfer when
 * the move crossed from a sales step into a risk step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using cz.belletix.db;
using cz.belletix.workflow.workflowbase;

namespace cz.belletix.ISRCorporateBase
{
    public partial class isrEssApprovalFolder : isrFolder
    {
        /// <summary>
        /// Returns all possible next steps for <paramref name="activeStep"/> and current <paramref name="action"/> and <paramref name="authority"/>
        /// Icluding canceled steps in risk workflow!
        /// </summary>
        /// <param name="action">Nelson:E-delegation<br/>KAM:NEXT<br/>BO_BA:LEVEL3<br/>CRS:CRS</param>
        /// <param name="authority">Nelson:E-delegation<br/>KAM:L1,L2<br/>BO_BA:L3,CC,EC<br/>RISK:L1,L2<br/>CRS:CRS</param>
        public static List<StepInfo> GetNextSteps(DBLib aDb, DBLib aWfDb, long aIdFolder, string aLanguage, string activeStep, string action, string authority, DateTime? authorityLastChanged)
        {
            // The same procedure id goes to both the step query and the last-back-step lookup, so
            // both describe one approval procedure.
            long idMainApprovalProcedure = GetLatestIdMainApprovalProcedure(aDb, aIdFolder);
            DataTable foldersSteps = GetFolderSteps(aDb, aWfDb, aIdFolder, idMainApprovalProcedure, true);
            // lastBackStep is used only by IsStepBetweenActiveAndBack, which offers a risk-chain
            // step again only when this value is at or past that step in the chain.
            string lastBackStep = GetFolderLastBackStep(aDb, aWfDb, aIdFolder, idMainApprovalProcedure);
            // Read before the action switch, but only the NEXT branch uses it.
            bool folderHasNextStep = ExistFolderNextStep(aDb, aWfDb, aIdFolder);
            List<StepInfo> lNextSteps = new List<StepInfo>();
            List<StepInfo> lCanceledSteps = new List<StepInfo>();
            // Rows are ordered by APCODE, then template code, then newest CLOSEDAT first. The
            // first canceled row kept for a template code is therefore the newest one within the
            // lowest APCODE holding that code; the Exists check below skips every later row for
            // the same code.
            foreach (DataRow vStep in foldersSteps.Select("", "APCODE, STEPTEMPLATECODE, CLOSEDAT DESC"))
            {
                // Only steps canceled by a user count. A DBNull IDUSERCLOSEDBY turns into an empty
                // string through ToString, so canceled rows with no closing user are ignored.
                if (vStep["STATECODE"].ToString()=="CANCELED"
                    && !String.IsNullOrEmpty(vStep["IDUSERCLOSEDBY"].ToString()))
                {
                    if (!lCanceledSteps.Exists(s=>s.StepTemplateCode==vStep["STEPTEMPLATECODE"].ToString()))
                    {
                        // STEPORDER and CLOSEDAT go through string conversion, so an empty value
                        // in either column throws FormatException here and aborts the whole call.
                        lCanceledSteps.Add(new StepInfo(vStep["STEPTEMPLATECODE"].ToString(), vStep["STEPNAME"].ToString(), Convert.ToInt32(vStep["STEPORDER"].ToString()), Convert.ToDateTime(vStep["CLOSEDAT"].ToString())));
                    }
                }
            }

            // Any action other than CRS, LEVEL3 or NEXT throws NotImplementedException at the
            // default branch. The canceled steps collected above matter only to NEXT.
            switch (action)
            {
                case "CRS":
                    // CRS returns the CRS step alone, whatever the active step, the authority or
                    // the canceled steps are.
                    lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_CRS,
                        wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_CRS, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_CRS)));
                    break;

                case "LEVEL3":
                    // LEVEL3 returns OBCHOD_L3 alone. Its order value comes from the RISK_L3
                    // template, which cannot change the order of a one-item list.
                    lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_OBCHOD_L3,
                        wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_OBCHOD_L3, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_RISK_L3)));
                    break;

                case "NEXT":
                    // Each canceled step other than the active one is tested against its
                    // template's rule. Every add below is guarded by Exists, so a code is listed
                    // at most once.
                    foreach (StepInfo si in lCanceledSteps)
                    {
                        // isMoreNew is true only when both timestamps exist and the authority
                        // changed after the step was closed. For example, if a step was closed and
                        // the authority was raised afterwards, isMoreNew is true, and business and
                        // lower risk steps canceled under the old authority are not offered again.
                        bool isMoreNew = (authorityLastChanged.HasValue && si.StepClosedAt!=null && authorityLastChanged.Value > si.StepClosedAt.Value);
                        if (activeStep != si.StepTemplateCode)
                        {
                            switch (si.StepTemplateCode)
                            {
                                // A canceled AM step is never offered again. The same holds for
                                // CRS, the OBCHOD CRS variants and ESKALACE below.
                                case STEPTEMPLATECODE_AM:
                                    break;
                                case STEPTEMPLATECODE_LPAM:
                                    // LPAM and NADRIZENY_AM return only while the folder is still
                                    // at AM or LPAM. No authority or isMoreNew check applies to
                                    // them.
                                    if (activeStep == STEPTEMPLATECODE_AM || activeStep == STEPTEMPLATECODE_LPAM)
                                    {
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(si.StepTemplateCode, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_NADRIZENY_AM:
                                    if (activeStep == STEPTEMPLATECODE_AM || activeStep == STEPTEMPLATECODE_LPAM)
                                    {
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(si.StepTemplateCode, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_OBCHOD_L3:
                                    // A business-level step returns only if the authority has not
                                    // changed since it closed, equals that step's own level, and
                                    // the folder is still in an account-manager step (AM, LPAM or
                                    // NADRIZENY_AM).
                                    if (!isMoreNew && authority == AUTHORITY_L3 && (activeStep == STEPTEMPLATECODE_AM || activeStep == STEPTEMPLATECODE_LPAM || activeStep == STEPTEMPLATECODE_NADRIZENY_AM))
                                    {
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(si.StepTemplateCode, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_OBCHOD_L2:
                                    if (!isMoreNew && authority == AUTHORITY_L2 && (activeStep == STEPTEMPLATECODE_AM || activeStep == STEPTEMPLATECODE_LPAM || activeStep == STEPTEMPLATECODE_NADRIZENY_AM))
                                    {
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(si.StepTemplateCode, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_OBCHOD_L1:
                                    if (!isMoreNew && authority == AUTHORITY_L1 && (activeStep == STEPTEMPLATECODE_AM || activeStep == STEPTEMPLATECODE_LPAM || activeStep == STEPTEMPLATECODE_NADRIZENY_AM))
                                    {
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(si.StepTemplateCode, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_RISK_L3:
                                    // RISK_L3 needs no authority match or isMoreNew check. It
                                    // depends only on the chain position test, which also skips
                                    // authority for RISK_L3.
                                    if (IsStepBetweenActiveAndBack(activeStep, si.StepTemplateCode, authority, lastBackStep))
                                    {
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(si.StepTemplateCode, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_RISK_L2:
                                case STEPTEMPLATECODE_RISK_L2_OLD:
                                    // IsStepBetweenActiveAndBack has no case for the _OLD code and
                                    // returns false for it, so with that helper only a canceled
                                    // current RISK_L2 gets through. The entry is stored under the
                                    // current RISK_L2 code.
                                    if (!isMoreNew && authority == AUTHORITY_L2 && IsStepBetweenActiveAndBack(activeStep, si.StepTemplateCode, authority, lastBackStep))
                                    {
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_RISK_L2, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_RISK_L1:
                                case STEPTEMPLATECODE_RISK_L1_OLD:
                                    if (!isMoreNew && authority == AUTHORITY_L1 && IsStepBetweenActiveAndBack(activeStep, si.StepTemplateCode, authority, lastBackStep))
                                    {
                                        // Stored under the current RISK_L1 code, whichever of the
                                        // two canceled codes matched.
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_RISK_L1, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_CC:
                                case STEPTEMPLATECODE_CC_OLD:
                                case STEPTEMPLATECODE_CC_TO_EC_OLD:
                                    // CC and both old CC codes need CC or EC authority and are
                                    // never offered while the folder is at EC_VIA_CC. They are
                                    // stored under the current CC code.
                                    if (!isMoreNew
                                        && (authority==AUTHORITY_CC || authority==AUTHORITY_EC)
                                        && activeStep != STEPTEMPLATECODE_EC_VIA_CC
                                        && IsStepBetweenActiveAndBack(activeStep, si.StepTemplateCode, authority, lastBackStep)
                                        )
                                    {
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_CC, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_EC_VIA_CC:
                                    // EC_VIA_CC returns only for EC authority, and not while the
                                    // folder is already at EC_VIA_CC.
                                    if (!isMoreNew
                                        && authority==AUTHORITY_EC
                                        && activeStep!=STEPTEMPLATECODE_EC_VIA_CC
                                        && IsStepBetweenActiveAndBack(activeStep, si.StepTemplateCode, authority, lastBackStep))
                                    {
                                        if (!lNextSteps.Exists(s => s.StepTemplateCode == si.StepTemplateCode)) lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_EC_VIA_CC, si.StepName, si.StepTemplateOrder));
                                    }
                                    break;
                                case STEPTEMPLATECODE_CRS:
                                    break;
                                case STEPTEMPLATECODE_OBCHOD_L1_CRS:
                                    break;
                                case STEPTEMPLATECODE_OBCHOD_L2_CRS:
                                    break;
                                case STEPTEMPLATECODE_OBCHOD_L3_CRS:
                                    break;
                                case STEPTEMPLATECODE_ESKALACE:
                                    break;
                                default:
                                    // A canceled template code not listed here throws, and the
                                    // message names the active step rather than the canceled one.
                                    throw new NotImplementedException(String.Format("GetNextSteps for stepTemplate '{0}' not implemented", activeStep));
                            }//end switch
                        }//end if (activeStep != si.StepTemplateCode)
                    }//end foreach

                    //canceled step we are returning - reset to active step (RISK for CC/EC etc)
                    if (folderHasNextStep)
                    {
                        // The pending next step is resolved through the workflow database. Its
                        // display name and sort order are looked up the same way as for the fixed
                        // routes.
                        long idNextStep = GetFolderNextStepId(aDb, aWfDb, aIdFolder);
                        wfStep nextStep = new wfStep(aWfDb, idNextStep);
                        string templCode = nextStep.getCodeStepTemplate();
                        if (!lNextSteps.Exists(s => s.StepTemplateCode == templCode))
                        {
                            lNextSteps.Add(new StepInfo(templCode, wfUtils.GetStepTemplateName(aWfDb, templCode, aLanguage), GetStepTemplateOrder(templCode)));
                        }
                    }

                    // From AM, NADRIZENY_AM is always offered, so the list is never empty for AM
                    // and the fallback below never runs for it.
                    if (activeStep == STEPTEMPLATECODE_AM)
                    {
                        if (!lNextSteps.Exists(s => s.StepTemplateCode == STEPTEMPLATECODE_NADRIZENY_AM)) lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_NADRIZENY_AM, wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_NADRIZENY_AM, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_NADRIZENY_AM)));
                    }

                    // Runs only when no canceled step, pending step or AM rule added anything. An
                    // authority with no branch under a listed active step adds nothing, and the
                    // method returns an empty list. An active step not listed here, such as LPAM,
                    // throws.
                    if (lNextSteps.Count == 0)
                    {
                        switch (activeStep)
                        {
                            case STEPTEMPLATECODE_NADRIZENY_AM:
                                // From NADRIZENY_AM, L1 and L2 go to their business level, while
                                // L3, CC and EC go straight to RISK_L3. Any other authority leaves
                                // the list empty.
                                switch (authority)
                                {
                                    case AUTHORITY_L1:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_OBCHOD_L1
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_OBCHOD_L1, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_OBCHOD_L1)));
                                        break;
                                    case AUTHORITY_L2:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_OBCHOD_L2
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_OBCHOD_L2, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_OBCHOD_L2)));
                                        break;
                                    case AUTHORITY_L3:
                                    case AUTHORITY_CC:
                                    case AUTHORITY_EC:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_RISK_L3
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_RISK_L3, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_RISK_L3)));
                                        break;
                                }

                                break;

                            case STEPTEMPLATECODE_OBCHOD_L3:
                            case STEPTEMPLATECODE_OBCHOD_L2:
                            case STEPTEMPLATECODE_OBCHOD_L1:
                                    // Every business level goes on to the first risk level,
                                    // whatever the authority.
                                    lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_RISK_L3
                                        , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_RISK_L3, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_RISK_L3)));
                                break;

                            case STEPTEMPLATECODE_RISK_L3:
                                // From RISK_L3, L3 authority ends at SALES, L2 and L1 go down to
                                // the matching risk level, and CC and EC go to CC. For example,
                                // active RISK_L3 with authority L2 yields only RISK_L2.
                                switch (authority)
                                {
                                    case AUTHORITY_L3:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_SALES
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_SALES, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_SALES)));
                                        break;
                                    case AUTHORITY_L2:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_RISK_L2
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_RISK_L2, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_RISK_L2)));
                                        break;
                                    case AUTHORITY_L1:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_RISK_L1
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_RISK_L1, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_RISK_L1)));
                                        break;
                                    case AUTHORITY_CC:
                                    case AUTHORITY_EC:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_CC
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_CC, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_CC)));
                                        break;
                                }

                                break;
                            case STEPTEMPLATECODE_RISK_L2:
                                // From RISK_L2, L3 authority gets no step, L2 ends at SALES, L1
                                // goes on to RISK_L1, and CC and EC go to CC.
                                switch (authority)
                                {
                                    case AUTHORITY_L3:
                                        break;
                                    case AUTHORITY_L2:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_SALES
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_SALES, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_SALES)));
                                        break;
                                    case AUTHORITY_L1:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_RISK_L1
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_RISK_L1, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_RISK_L1)));
                                        break;
                                    case AUTHORITY_CC:
                                    case AUTHORITY_EC:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_CC
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_CC, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_CC)));
                                        break;
                                }
                                break;
                            case STEPTEMPLATECODE_RISK_L1:
                                // From RISK_L1, only L1 ends at SALES, CC and EC go to CC, and L3
                                // and L2 get an empty list.
                                switch (authority)
                                {
                                    case AUTHORITY_L3:
                                        break;
                                    case AUTHORITY_L2:
                                        break;
                                    case AUTHORITY_L1:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_SALES
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_SALES, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_SALES)));
                                        break;
                                    case AUTHORITY_CC:
                                    case AUTHORITY_EC:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_CC
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_CC, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_CC)));
                                        break;
                                }
                                break;
                            case STEPTEMPLATECODE_CC:
                                // From CC, CC authority ends at SALES, EC authority goes on to
                                // EC_VIA_CC, and the L levels get nothing.
                                switch (authority)
                                {
                                    case AUTHORITY_L3:
                                        break;
                                    case AUTHORITY_L2:
                                        break;
                                    case AUTHORITY_L1:
                                        break;
                                    case AUTHORITY_CC:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_SALES
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_SALES, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_SALES)));
                                        break;
                                    case AUTHORITY_EC:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_EC_VIA_CC
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_EC_VIA_CC, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_EC_VIA_CC)));
                                        break;
                                }
                                break;
                            case STEPTEMPLATECODE_EC_VIA_CC:
                                // From EC_VIA_CC, only EC authority has a step, which is SALES.
                                switch (authority)
                                {
                                    case AUTHORITY_L3:
                                        break;
                                    case AUTHORITY_L2:
                                        break;
                                    case AUTHORITY_L1:
                                        break;
                                    case AUTHORITY_CC:
                                        break;
                                    case AUTHORITY_EC:
                                        lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_SALES
                                            , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_SALES, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_SALES)));
                                        break;
                                }

                                break;
                            // old workflow xpdl
                            case STEPTEMPLATECODE_RISK_L2_OLD:
                            case STEPTEMPLATECODE_RISK_L1_OLD:
                            case STEPTEMPLATECODE_CC_OLD:
                            case STEPTEMPLATECODE_EC_VIA_CC_OLD:
                                // Old templates end at the old SALES template, sorted with the
                                // order of the current SALES template.
                                lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_SALES_OLD
                                    , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_SALES_OLD, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_SALES)));
                                break;
                            case STEPTEMPLATECODE_CC_TO_EC_OLD:
                                // The old CC-to-EC step goes on to the old EC_VIA_CC template.
                                lNextSteps.Add(new StepInfo(STEPTEMPLATECODE_EC_VIA_CC_OLD
                                    , wfUtils.GetStepTemplateName(aWfDb, STEPTEMPLATECODE_EC_VIA_CC_OLD, aLanguage), GetStepTemplateOrder(STEPTEMPLATECODE_EC_VIA_CC_OLD)));
                                break;

                            default:
                                throw new NotImplementedException(String.Format("GetNextSteps for stepTemplate '{0}' not implemented", activeStep));
                        }
                    }
                    break;

                default:
                    throw new NotImplementedException(String.Format("GetNextSteps for action '{0}' not implemented", action));
            }

            // List.Sort is not stable, so steps with equal template order may come back in any
            // relative order.
            lNextSteps.Sort((s1, s2) => s1.StepTemplateOrder.CompareTo(s2.StepTemplateOrder));

            return lNextSteps;
        }

        /// <summary>
        /// Treats the risk chain as RISK_L3, RISK_L2, RISK_L1, CC, EC_VIA_CC. It returns true only
        /// when lastBackStep is at or after thisStep in that chain, activeStep is not at or after
        /// thisStep, and the authority fits: none for RISK_L3, L2 for RISK_L2, L1 for RISK_L1, CC
        /// or EC for CC, EC for EC_VIA_CC. For example, thisStep RISK_L2, lastBackStep CC,
        /// activeStep NADRIZENY_AM and authority L2 give true. The same call with activeStep
        /// RISK_L1 gives false.
        /// </summary>
        private static bool IsStepBetweenActiveAndBack(string activeStep, string thisStep, string authority, string lastBackStep)
        {
            switch (thisStep)
            {
                case STEPTEMPLATECODE_RISK_L3:
                    // A back step before RISK_L3, or outside the chain, means the folder never got
                    // this far back, so nothing is offered.
                    if (lastBackStep != STEPTEMPLATECODE_RISK_L3
                        && lastBackStep != STEPTEMPLATECODE_RISK_L2
                        && lastBackStep != STEPTEMPLATECODE_RISK_L1
                        && lastBackStep != STEPTEMPLATECODE_CC
                        && lastBackStep != STEPTEMPLATECODE_EC_VIA_CC) return false;
                    else
                    {
                        // An active step already inside the chain is at or past RISK_L3, so going
                        // back to it does not count as moving forward.
                        if (activeStep == STEPTEMPLATECODE_RISK_L3
                            || activeStep == STEPTEMPLATECODE_RISK_L2
                            || activeStep == STEPTEMPLATECODE_RISK_L1
                            || activeStep == STEPTEMPLATECODE_CC
                            || activeStep == STEPTEMPLATECODE_EC_VIA_CC) return false;
                        else return true;
                    }
                case STEPTEMPLATECODE_RISK_L2:
                    if (lastBackStep != STEPTEMPLATECODE_RISK_L2
                        && lastBackStep != STEPTEMPLATECODE_RISK_L1
                        && lastBackStep != STEPTEMPLATECODE_CC
                        && lastBackStep != STEPTEMPLATECODE_EC_VIA_CC) return false;
                    else
                    {
                        if (activeStep == STEPTEMPLATECODE_RISK_L2
                            || activeStep == STEPTEMPLATECODE_RISK_L1
                            || activeStep == STEPTEMPLATECODE_CC
                            || activeStep == STEPTEMPLATECODE_EC_VIA_CC) return false;
                        else
                        {
                            if (authority == AUTHORITY_L2) return true; else return false;
                        }
                    }
                case STEPTEMPLATECODE_RISK_L1:
                    if (lastBackStep != STEPTEMPLATECODE_RISK_L1
                        && lastBackStep != STEPTEMPLATECODE_CC
                        && lastBackStep != STEPTEMPLATECODE_EC_VIA_CC) return false;
                    else
                    {
                        if (activeStep == STEPTEMPLATECODE_RISK_L1
                            || activeStep == STEPTEMPLATECODE_CC
                            || activeStep == STEPTEMPLATECODE_EC_VIA_CC) return false;
                        else
                        {
                            if (authority == AUTHORITY_L1) return true; else return false;
                        }
                    }
                case STEPTEMPLATECODE_CC:
                    if (lastBackStep != STEPTEMPLATECODE_CC
                        && lastBackStep != STEPTEMPLATECODE_EC_VIA_CC) return false;
                    else
                    {
                        if (activeStep == STEPTEMPLATECODE_CC
                            || activeStep == STEPTEMPLATECODE_EC_VIA_CC) return false;
                        else
                        {
                            if (authority == AUTHORITY_CC || authority == AUTHORITY_EC) return true; else return false;
                        }
                    }
                case STEPTEMPLATECODE_EC_VIA_CC:
                    // EC_VIA_CC is the end of the chain, so only a back step at EC_VIA_CC itself
                    // qualifies.
                    if (lastBackStep != STEPTEMPLATECODE_EC_VIA_CC) return false;
                    else
                    {
                        if (activeStep == STEPTEMPLATECODE_EC_VIA_CC) return false;
                        else
                        {
                            if (authority == AUTHORITY_EC) return true; else return false;
                        }
                    }
            }
            // Any code outside the chain, including the _OLD variants, reaches this point and is
            // never offered.
            return false;
        }

        /// <summary>
        /// Returns true when the step is a business approval step that ends approval for the given
        /// authority. NADRIZENY_AM counts only for L3, each OBCHOD level and its CRS twin count for
        /// the matching L authority, and CC counts for CC or EC. Any other step or authority,
        /// including AM and LPAM, gives false.
        /// </summary>
        private static bool IsBussApprovalStep(string step, string authority)
        {
            switch (step)
            {
                case STEPTEMPLATECODE_AM:
                case STEPTEMPLATECODE_LPAM:
                    return false;
                case STEPTEMPLATECODE_NADRIZENY_AM:
                    switch (authority)
                    {
                        case AUTHORITY_L3:
                            return true;
                    }
                    break;
                case STEPTEMPLATECODE_OBCHOD_L1:
                case STEPTEMPLATECODE_OBCHOD_L1_CRS:
                    switch (authority)
                    {
                        case AUTHORITY_L1:
                            return true;
                    }
                    break;
                case STEPTEMPLATECODE_OBCHOD_L2:
                case STEPTEMPLATECODE_OBCHOD_L2_CRS:
                    switch (authority)
                    {
                        case AUTHORITY_L2:
                            return true;
                    }
                    break;
                case STEPTEMPLATECODE_OBCHOD_L3:
                case STEPTEMPLATECODE_OBCHOD_L3_CRS:
                    switch (authority)
                    {
                        case AUTHORITY_L3:
                            return true;
                    }
                    break;
                case STEPTEMPLATECODE_CC:
                    switch (authority)
                    {
                        case AUTHORITY_CC:
                        case AUTHORITY_EC:
                            return true;
                    }
                    break;

            }
            return false;
        }

        /// <summary>
        /// Přesune Folder na "další
        /// </summary>
        public static int JumpToNextNextStep(DBLib aDb, DBLib aWfDb, long aIdFolder, string aStepToJumpTemplateCode, long aIdNextStepOwner, long aIdUser, string aUser, string aLanguage, out string aErrMsg)
        {
            // Stays 0 unless the business-to-risk transfer runs, in which case its return value is
            // passed back.
            int result = 0;
            aErrMsg = String.Empty;
            string lTmpErrMsg = String.Empty;
            // A zero owner is rejected before any transaction is opened, so there is nothing to
            // roll back.
            if (aIdNextStepOwner == 0)
            {
                throw new ArgumentException(string.Format("Parameter has invalid value: {0}", aIdNextStepOwner), "aIdNextstepOwner");
            }
            // BeginTransaction reports whether this call opened the transaction. Commit and
            // rollback happen only in that case, so a transaction opened by the caller stays under
            // the caller's control.
            bool isOwnTransaction = aWfDb.BeginTransaction();
            try
            {
                // Read before any step is moved. It is compared after the move with the risk-step
                // flag to detect a crossing from sales to risk.
                bool biznissApprovalStep = IsFolderInSalesStep(aDb, aWfDb, aIdFolder);
                // nextStepId starts as the active step's id, and the loop below moves it forward.
                long nextStepId = GetFolderActiveStep(aDb, aWfDb, aIdFolder);
                wfStep nextStep = new wfStep(aWfDb, nextStepId);
                isrEssApprovalFolder vFolder = new isrEssApprovalFolder(aDb, aWfDb, aIdFolder, aLanguage);
                long idProcess = GetLatestIdExternalProcess(aDb, aIdFolder);
                List<string> templateNames = new List<string>();
                // Follows GetNextStepId(true) until it reaches the target template or the end of
                // the process (long.MinValue), recording every step passed on the way. For
                // example, from active A with the chain A, B, C, T and target T, templateNames
                // becomes B and C, and the loop stops on T. If T is absent, every following step
                // is recorded.
                do
                {
                    nextStepId = nextStep.GetNextStepId(true);
                    if (nextStepId == long.MinValue) break;
                    nextStep = new wfStep(aWfDb, nextStepId);
                    if (nextStep.getCodeStepTemplate().Equals(aStepToJumpTemplateCode))
                        break;
                    templateNames.Add(nextStep.getCodeStepTemplate());
                }
                while (true);

                // Steps are removed by template code only after the walk is done, so the removals
                // cannot disturb the traversal.
                foreach (string stepcode in templateNames)
                {
                    wfProcess.RemoveStep(aWfDb, idProcess, stepcode, aIdUser);
                }


                // The end was reached without finding the target, and every following step has
                // been removed, so the target is appended using the process template's rules.
                if (nextStepId == long.MinValue)
                {
                    RuleDescription[] lRules = GetProcessRules(aWfDb, PROCESSTEMPLATECODE);
                    wfUtils.AddStep(aWfDb, idProcess, new string[] { aStepToJumpTemplateCode }, lRules, aIdUser);
                }
                //ve workflow se prohodi kroky. 
                vFolder.MoveOnNextStep(aIdNextStepOwner, aIdUser, aUser, out aErrMsg, true);
                //aktualnim autoritu zaloha. folder se vraci certifikovat.
                vFolder.IdApprovalAuthorityLastStep = vFolder.IdApprovalAuthority;
                // True when the folder is now in a risk step. Together with the flag read before
                // the move, it shows whether the move crossed from sales to risk.
                bool authHasChanged = IsFolderInRiscStep(aDb, aWfDb, aIdFolder);
                // doublecheck validation
                if (biznissApprovalStep && authHasChanged)
                {
                    // aErrMsg already holds the message from MoveOnNextStep. The transfer's
                    // message is appended to it, not swapped in.
                    result = MoveFromBusinessToRisc(aDb, aWfDb, vFolder, aIdNextStepOwner, aUser, out lTmpErrMsg);
                    aErrMsg += lTmpErrMsg;
                }
                if (isOwnTransaction)
                {
                    // Committed only here, after the removal, the move and any transfer have all
                    // succeeded, so a failure in any of them leaves the owned transaction
                    // uncommitted.
                    aWfDb.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                // The error is logged, and an owned transaction is rolled back. A failed rollback
                // is only logged, so the bare throw still rethrows the original exception with its
                // stack trace.
                log.Error(ex);
                if (isOwnTransaction)
                {
                    try
                    {
                        aWfDb.RollbackTransaction();
                    }
                    catch (Exception ex1)
                    {
                        log.Error(ex1);
                    }
                }
                throw;
            }
            return result;
        }
    }
}
