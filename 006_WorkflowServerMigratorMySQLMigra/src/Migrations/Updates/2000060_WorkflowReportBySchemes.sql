-- Processes and transitions per scheme. A process counts under the root scheme of its process
-- scheme, or under its own scheme when it has no root.

DROP PROCEDURE IF EXISTS `WorkflowReportBySchemes`;

CREATE PROCEDURE `WorkflowReportBySchemes`()
BEGIN
    SELECT s.`Code` AS `Code`,
        (SELECT COUNT(*)
            FROM `workflowprocessinstance` i
            INNER JOIN `workflowprocessscheme` ps ON ps.`Id` = i.`SchemeId`
            WHERE COALESCE(ps.`RootSchemeCode`, ps.`SchemeCode`) = s.`Code`) AS `ProcessCount`,
        (SELECT COUNT(*)
            FROM `workflowprocesstransitionhistory` h
            INNER JOIN `workflowprocessinstance` i ON i.`Id` = h.`ProcessId`
            INNER JOIN `workflowprocessscheme` ps ON ps.`Id` = i.`SchemeId`
            WHERE COALESCE(ps.`RootSchemeCode`, ps.`SchemeCode`) = s.`Code`) AS `TransitionCount`
    FROM `workflowscheme` s
    ORDER BY s.`Code`;
END;
