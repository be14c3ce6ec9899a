// The alarm summary's modal: an alarm's details or its acknowledgement form (the Details and
// Acknowledge partial views), and the acknowledgement sent as Alarm/Ack/{id}/{ackcode}.
var ModalAckHelper = {
    open: function (action, id) {
        $.ajax({
            url: Helpers.root() + 'Alarm/' + action + '/' + encodeURIComponent(id),
            cache: false,
            success: function (html) {
                $('#alarmModal').html(html).modal('show');
            }
        });
    },

    acknowledge: function (form) {
        var code = $('#AckCode').val();
        if (!code) {
            $('#ackError').text('The Ack Code field is required.');
            return;
        }
        $.ajax({
            url: Helpers.root() + 'Alarm/Ack/' + encodeURIComponent(form.attr('data-alarm-id')) + '/' + encodeURIComponent(code),
            cache: false,
            success: function () {
                $('#alarmModal').modal('hide');
            },
            error: function () {
                $('#ackError').text('The acknowledgement could not be sent.');
            }
        });
    }
};

$(function () {
    $(document).on('click', '[data-alarm-action]', function (e) {
        e.preventDefault();
        ModalAckHelper.open($(this).attr('data-alarm-action'), $(this).attr('data-alarm-id'));
    });
    $(document).on('submit', '#ackForm', function (e) {
        e.preventDefault();
        ModalAckHelper.acknowledge($(this));
    });
});
