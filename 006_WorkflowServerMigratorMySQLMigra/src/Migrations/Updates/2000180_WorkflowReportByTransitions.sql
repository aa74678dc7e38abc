-- Transitions per period and scheme; pairs without a transition are left out. A transition counts
-- under the root scheme of its process's scheme, or under that scheme when it has no root. Periods
-- are made as the MongoDB report service makes them: from datefrom, one step after another while the
-- start is not after dateto; period 0 is a month, 1 a day, 2 an hour, 3 a minute, 4 a second.
-- The current form of the report of 2000070, for databases migrated before this step.

DROP PROCEDURE IF EXISTS `WorkflowReportByTransitions`;

CREATE PROCEDURE `WorkflowReportByTransitions`(IN datefrom datetime(6), IN dateto datetime(6), IN period int)
BEGIN
    DECLARE periodStart datetime(6) DEFAULT datefrom;
    DECLARE periodEnd datetime(6);

    IF period NOT IN (0, 1, 2, 3, 4) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Invalid period';
    END IF;

    DROP TEMPORARY TABLE IF EXISTS `workflowreportperiod`;
    CREATE TEMPORARY TABLE `workflowreportperiod` (`DateFrom` datetime(6) NOT NULL, `DateTo` datetime(6) NOT NULL);
    WHILE periodStart <= dateto DO
        SET periodEnd = CASE period
            WHEN 0 THEN periodStart + INTERVAL 1 MONTH
            WHEN 1 THEN periodStart + INTERVAL 1 DAY
            WHEN 2 THEN periodStart + INTERVAL 1 HOUR
            WHEN 3 THEN periodStart + INTERVAL 1 MINUTE
            ELSE periodStart + INTERVAL 1 SECOND
        END;
        INSERT INTO `workflowreportperiod` (`DateFrom`, `DateTo`) VALUES (periodStart, periodEnd);
        SET periodStart = periodEnd;
    END WHILE;

    SELECT p.`DateFrom` AS `Date`, s.`Code` AS `SchemeCode`, COUNT(*) AS `Count`
    FROM `workflowreportperiod` p
    INNER JOIN `workflowprocesstransitionhistory` h
        ON h.`TransitionTime` >= p.`DateFrom` AND h.`TransitionTime` < p.`DateTo`
    INNER JOIN `workflowprocessinstance` i ON i.`Id` = h.`ProcessId`
    INNER JOIN `workflowprocessscheme` ps ON ps.`Id` = i.`SchemeId`
    INNER JOIN `workflowscheme` s ON s.`Code` = COALESCE(ps.`RootSchemeCode`, ps.`SchemeCode`)
    GROUP BY p.`DateFrom`, s.`Code`
    ORDER BY p.`DateFrom`, s.`Code`;

    DROP TEMPORARY TABLE `workflowreportperiod`;
END;
