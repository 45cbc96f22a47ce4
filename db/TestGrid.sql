-- TestGrid's database on MariaDB: the tables and the three stored procedures that the page calls
-- (through the SQL Server stand-in in stubs/SqlServer). Loads again over an existing database.
CREATE DATABASE IF NOT EXISTS TestGrid;
CREATE USER IF NOT EXISTS testgrid@'%' IDENTIFIED BY 'testgrid';
GRANT ALL ON TestGrid.* TO testgrid@'%';
USE TestGrid;

-- MetricType: 1 = a count; 2 = a multi-value metric whose values can be listed
CREATE TABLE IF NOT EXISTS Metrics (
    MetricID INT PRIMARY KEY,
    SortOrder INT NOT NULL,
    MetricType INT NOT NULL,
    MetricName VARCHAR(100) NOT NULL,
    MetricMinimum INT NOT NULL,
    MetricMaximum INT NOT NULL
);

-- The raw records a site reports
CREATE TABLE IF NOT EXISTS TestResults (
    SiteID INT NOT NULL,
    MetricID INT NOT NULL,
    ResultDate DATETIME NOT NULL,
    ResultValue VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS DailyMetrics (
    SiteID INT NOT NULL,
    MetricID INT NOT NULL,
    MetricDate DATE NOT NULL,
    MetricValue INT NOT NULL,
    PRIMARY KEY (SiteID, MetricID, MetricDate)
);

DELIMITER //

-- Recomputes the site's DailyMetrics for the last p_DaysBack days up to today:
-- type 1 counts the day's records, type 2 its distinct values.
CREATE OR REPLACE PROCEDURE CalculateMetrics(p_DaysBack INT, p_SiteID INT)
BEGIN
    DECLARE firstDay DATE DEFAULT CURDATE() - INTERVAL p_DaysBack - 1 DAY;
    DELETE FROM DailyMetrics WHERE SiteID = p_SiteID AND MetricDate BETWEEN firstDay AND CURDATE();
    INSERT INTO DailyMetrics (SiteID, MetricID, MetricDate, MetricValue)
    SELECT r.SiteID, r.MetricID, DATE(r.ResultDate),
           IF(m.MetricType = 2, COUNT(DISTINCT r.ResultValue), COUNT(*))
    FROM TestResults r JOIN Metrics m ON m.MetricID = r.MetricID
    WHERE r.SiteID = p_SiteID AND r.ResultDate >= firstDay AND r.ResultDate < CURDATE() + INTERVAL 1 DAY
    GROUP BY r.SiteID, r.MetricID, DATE(r.ResultDate), m.MetricType;
END//

-- One row per metric with values in the month: SortOrder, MetricID, MetricType, MetricName,
-- MetricMinimum, MetricMaximum, then a column per day named 1, 2, ... up to the month's last day.
CREATE OR REPLACE PROCEDURE PivotedResultsOrdered(pYear INT, pMonth INT, pSiteID INT)
BEGIN
    DECLARE currDay INT DEFAULT 1;
    SET @monthStart = MAKEDATE(pYear, 1) + INTERVAL pMonth - 1 MONTH, @siteID = pSiteID;
    SET @query = 'SELECT m.SortOrder, m.MetricID, m.MetricType, m.MetricName, m.MetricMinimum, m.MetricMaximum';
    WHILE currDay <= DAY(LAST_DAY(@monthStart)) DO
        SET @query = CONCAT(@query, ', MAX(IF(DAY(d.MetricDate) = ', currDay, ', d.MetricValue, NULL)) AS `', currDay, '`');
        SET currDay = currDay + 1;
    END WHILE;
    SET @query = CONCAT(@query, ' FROM Metrics m JOIN DailyMetrics d ON d.MetricID = m.MetricID',
        ' WHERE d.SiteID = ? AND d.MetricDate BETWEEN ? AND LAST_DAY(?)',
        ' GROUP BY m.MetricID ORDER BY m.SortOrder');
    PREPARE pivoted FROM @query;
    EXECUTE pivoted USING @siteID, @monthStart, @monthStart;
    DEALLOCATE PREPARE pivoted;
END//

-- The distinct values that the site reported for a metric on a day
CREATE OR REPLACE PROCEDURE GetMultivalues(pYear INT, pMonth INT, pDay INT, pSiteID INT, pMetricID INT)
BEGIN
    DECLARE currDate DATE DEFAULT MAKEDATE(pYear, 1) + INTERVAL pMonth - 1 MONTH + INTERVAL pDay - 1 DAY;
    SELECT DISTINCT ResultValue FROM TestResults
    WHERE SiteID = pSiteID AND MetricID = pMetricID
      AND ResultDate >= currDate AND ResultDate < currDate + INTERVAL 1 DAY
    ORDER BY ResultValue;
END//

DELIMITER ;
