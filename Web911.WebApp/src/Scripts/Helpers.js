// The pages' long-poll of AsyncEvent/Event and what the alarm summary and report pages draw from
// its answers. EventCompleted answers with a JSON string of {respType, respData}.
var Helpers = {
    root: function () {
        return $('body').attr('data-root') || '/';
    },

    escape: function (text) {
        return $('<div/>').text(text == null ? '' : String(text)).html();
    },

    showMessage: function (text) {
        $('#eventMessage').text(text).show();
    },

    // Waits for news of eventType ("alarm_event" or "report_event") and hands each answer with
    // news to onNews, then asks again; reportNum (first request only) asks the server for that
    // report. Another page of the session taking over, or a log-off, ends it.
    poll: function (eventType, element, reportNum, onNews) {
        var url = Helpers.root() + 'AsyncEvent/Event/' + eventType + '/' +
            encodeURIComponent(element.attr('data-client-id')) + '/' + encodeURIComponent(element.attr('data-session-id')) +
            (reportNum ? '/' + reportNum : '');
        $.ajax({
            url: url,
            dataType: 'json',
            cache: false,
            success: function (data) {
                var answer = (typeof data === 'string') ? $.parseJSON(data) : data;
                var type = answer ? answer.respType : '';
                if (type === 'alarm' || type === 'report' || type === 'refresh_request') {
                    onNews(answer);
                } else if (type === 'error' || type === 'error_fatal') {
                    // The server sends its errors as JSON ({description, id, type}); the others are text.
                    var error = answer.respData;
                    try { error = $.parseJSON(error).description || error; } catch (e) { }
                    Helpers.showMessage(error);
                }
                if (type !== 'error_fatal' && type !== 'cancellation' && type !== 'termination') {
                    Helpers.poll(eventType, element, 0, onNews);
                }
            },
            error: function (xhr, status) {
                if (status === 'parsererror') {
                    // Sent to the login page: the session or its server channel is gone.
                    window.location = Helpers.root() + 'Account/LogOff/true';
                } else {
                    setTimeout(function () { Helpers.poll(eventType, element, reportNum, onNews); }, 5000);
                }
            }
        });
    },

    drawAlarms: function (table, alarms) {
        var rows = $.map(alarms, function (alarm) {
            var state = (alarm.Active ? 'Active' : 'Inactive') + ', ' + (alarm.Acked ? 'acknowledged' : 'unacknowledged');
            var rowClass = alarm.Active ? (alarm.Acked ? 'warning' : 'error') : '';
            var id = Helpers.escape(alarm.Id);
            return '<tr class="' + rowClass + '" data-id="' + id + '"><td>' + id + '</td><td>' + Helpers.escape(alarm.Description) +
                '</td><td>' + state + '</td><td class="actions">' +
                '<a href="#" class="btn btn-small" data-alarm-action="Details" data-alarm-id="' + id + '">Details</a> ' +
                (alarm.Acked ? '' : '<a href="#" class="btn btn-small btn-primary" data-alarm-action="Acknowledge" data-alarm-id="' + id + '">Acknowledge</a>') +
                '</td></tr>';
        });
        table.find('tbody').html(rows.length ? rows.join('') : '<tr><td colspan="4">No alarms.</td></tr>');
    },

    drawReport: function (table, items) {
        var rows = $.map(items, function (item) {
            return item.Body ? '<tr><td>' + Helpers.escape(item.Body) + '</td></tr>' : null;
        });
        table.find('tbody').html(rows.join(''));
    }
};

$(function () {
    var alarmTable = $('#alarmTable');
    if (alarmTable.length) {
        var alarms = $.parseJSON(alarmTable.attr('data-alarms')) || [];
        Helpers.drawAlarms(alarmTable, alarms);
        Helpers.poll('alarm_event', alarmTable, 0, function (answer) {
            if (answer.respType === 'refresh_request') {
                window.location = Helpers.root() + 'Alarm/RequestAllAlarms';
                return;
            }
            // New alarms are added, changed ones (same Id) take their place.
            $.each(answer.respData, function (i, alarm) {
                var known = false;
                $.each(alarms, function (j, old) {
                    if (old.Id === alarm.Id) {
                        alarms[j] = alarm;
                        known = true;
                    }
                });
                if (!known) {
                    alarms.push(alarm);
                }
            });
            Helpers.drawAlarms(alarmTable, alarms);
        });
    }

    var reportTable = $('#reportTable');
    var reportNumber = parseInt(reportTable.attr('data-report-number'), 10);
    if (reportTable.length && reportNumber > 0) {
        var items = {};
        Helpers.poll('report_event', reportTable, reportNumber, function (answer) {
            if (answer.respType !== 'report' || answer.respData.ReportNumber !== reportNumber) {
                return;
            }
            // Items are kept by number; an empty body stands for an item not yet received.
            $.each(answer.respData.ReportItems, function (i, item) {
                if (item.Body || !items[item.ItemNumber]) {
                    items[item.ItemNumber] = item;
                }
            });
            var list = $.map(items, function (item) { return item; });
            list.sort(function (a, b) { return a.ItemNumber - b.ItemNumber; });
            Helpers.drawReport(reportTable, list);
        });
    }
    $('#ReportNumber').change(function () {
        $('#reportForm').submit();
    });
});
