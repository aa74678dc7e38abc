-- Server operation statistics per period, scheme, operation type and outcome, with the periods of
-- WorkflowReportByTransitions. Statistics of no process, or of a process since deleted, have no
-- scheme code. The durations are whole numbers (BIGINT), as the server reads them.
-- 2000190 creates the procedure again, so that a database migrated before it gets this form.

DROP PROCEDURE IF EXISTS `WorkflowReportByStats`;

CREATE PROCEDURE `WorkflowReportByStats`(IN datefrom datetime(6), IN dateto datetime(6), IN period int)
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

    SELECT p.`DateFrom` AS `Date`,
        COALESCE(ps.`RootSchemeCode`, ps.`SchemeCode`) AS `SchemeCode`,
        st.`Type` AS `OperationType`,
        st.`IsSuccess` AS `IsSuccess`,
        COUNT(*) AS `Count`,
        CAST(TRUNCATE(AVG(st.`Duration`), 0) AS SIGNED) AS `DurationAVG`,
        CAST(MIN(st.`Duration`) AS SIGNED) AS `DurationMIN`,
        CAST(MAX(st.`Duration`) AS SIGNED) AS `DurationMAX`
    FROM `workflowreportperiod` p
    INNER JOIN `workflowserverstats` st ON st.`DateFrom` >= p.`DateFrom` AND st.`DateFrom` < p.`DateTo`
    LEFT JOIN `workflowprocessinstance` i ON i.`Id` = st.`ProcessId`
    LEFT JOIN `workflowprocessscheme` ps ON ps.`Id` = i.`SchemeId`
    GROUP BY p.`DateFrom`, COALESCE(ps.`RootSchemeCode`, ps.`SchemeCode`), st.`Type`, st.`IsSuccess`
    ORDER BY p.`DateFrom`, COALESCE(ps.`RootSchemeCode`, ps.`SchemeCode`), st.`Type`, st.`IsSuccess`;

    DROP TEMPORARY TABLE `workflowreportperiod`;
END;
