// Controller of the Wwise bank explorer: lists the names of the events that the view model's GetEvents() gives.
function wwiseExplorerController(view_model, page) {
	var list = page.querySelector('#wwise-events');
	view_model.GetEvents().forEach(function (wwise_event) {
		var item = document.createElement('li');
		item.textContent = wwise_event.Name;
		list.appendChild(item);
	});
}
