-- Sample data for the host stand-in's configuration database: three PMUs of one node.
INSERT INTO Company (Acronym) VALUES ('UTILCO');
INSERT INTO Protocol (Acronym) VALUES ('IeeeC37_118V1'), ('VirtualInput');
INSERT INTO SignalType (Acronym) VALUES ('FLAG'), ('FREQ'), ('DFDT'), ('VPHM'), ('VPHA'), ('IPHM'), ('IPHA');

INSERT INTO Device (NodeID, UniqueID, CompanyID, Acronym, Name, ProtocolID, ConnectionString, Enabled) VALUES
    ('e7a5235d-cb6f-4864-a96e-a8686f36e599', '0c5a3d2e-1f4b-4d6a-9b7c-8e1f2a3b4c5d', 1, 'DATACENTER1_PMU', 'Data Center 1 PMU', 1, 'server=localhost; port=4713', 1),
    ('e7a5235d-cb6f-4864-a96e-a8686f36e599', '1d6b4e3f-2a5c-4e7b-8c8d-9f2a3b4c5d6e', 1, 'SMELTER_PMU', 'Smelter PMU', 1, 'server=localhost; port=4714', 1),
    ('e7a5235d-cb6f-4864-a96e-a8686f36e599', '2e7c5f4a-3b6d-4f8c-9d9e-a03b4c5d6e7f', 1, 'CRYPTOMINE_PMU', 'Crypto Mine PMU', 1, 'server=localhost; port=4715', 1);

-- DATACENTER1_PMU has all eight MISO phasor types, SMELTER_PMU a few, CRYPTOMINE_PMU has no DFDT measurement
INSERT INTO Phasor (DeviceID, Label, Type, Phase, BaseKV, SourceIndex) VALUES
    (1, 'BUS1 VA', 'V', 'A', 345, 1), (1, 'BUS1 VB', 'V', 'B', 345, 2), (1, 'BUS1 VC', 'V', 'C', 345, 3), (1, 'BUS1 V1', 'V', '+', 345, 4),
    (1, 'LOAD1 IA', 'I', 'A', 345, 5), (1, 'LOAD1 IB', 'I', 'B', 345, 6), (1, 'LOAD1 IC', 'I', 'C', 345, 7), (1, 'LOAD1 I1', 'I', '+', 345, 8),
    (2, 'BUS V1', 'V', '+', 138, 1), (2, 'FEED I1', 'I', '+', 138, 2), (2, 'FEED IA', 'I', 'A', 138, 3),
    (3, 'MAIN V1', 'V', '+', 69, 1), (3, 'MAIN I1', 'I', '+', 69, 2);

INSERT INTO Measurement (HistorianID, DeviceID, SignalTypeID)
    SELECT 1, Device.ID, SignalType.ID FROM Device CROSS JOIN SignalType
    WHERE SignalType.Acronym IN ('FLAG', 'FREQ') OR (SignalType.Acronym = 'DFDT' AND Device.Acronym <> 'CRYPTOMINE_PMU');

INSERT INTO Measurement (HistorianID, DeviceID, SignalTypeID, PhasorSourceIndex)
    SELECT 1, Phasor.DeviceID, SignalType.ID, Phasor.SourceIndex FROM Phasor INNER JOIN SignalType
    ON SignalType.Acronym IN (CASE Phasor.Type WHEN 'V' THEN 'VPHM' ELSE 'IPHM' END, CASE Phasor.Type WHEN 'V' THEN 'VPHA' ELSE 'IPHA' END);
